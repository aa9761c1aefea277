/*
 * Fetches per-label keys for BLE shelf labels from a cloud key service and writes them into the
 * local ESL keys table. SyncEslKeysAsync narrows the given MACs to valid BLE labels, removes
 * duplicates and, unless forceRefresh is set, those that already have a key, then posts them in
 * batches through SendCloudRequestAsync, which retries timeouts, 429 and 5xx responses. Each
 * returned key is checked again before EslKeysTableHelper stores it; the table is saved once after
 * all batches and BLE key statuses are refreshed. A failing batch adds its message to the result's
 * Errors and the next batch still runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public static class EslKeySyncHelper
    {
        private const string EslKeySyncEndpoint = "https://eslconnect.example/";
        private const string WorkspaceApiKeyValidationPath = "api/workspace/eslconnect-api-key/validate";
        /// <summary>
        /// At most this many MACs go into one POST; 25000 MACs become three requests of 10000,
        /// 10000 and 5000.
        /// </summary>
        private const int DefaultBatchSize = 10000;
        /// <summary>
        /// Counts every attempt including the first, so a request is retried at most twice, after
        /// waits of 1 s and then 2 s (see GetRetryDelay).
        /// </summary>
        private const int MaxRequestAttempts = 3;

        public static string Endpoint => EslKeySyncEndpoint;

        /// <summary>
        /// The same non-blank check on the stored key that SyncEslKeysAsync makes before it
        /// contacts the cloud.
        /// </summary>
        public static bool HasWorkspaceApiKeyConfigured => !string.IsNullOrWhiteSpace(Properties.Settings.Default.DecryptedEslConnectApiKey);

        /// <summary>
        /// Collects BLE MACs from the three in-memory label sources; with forceRefresh, keys
        /// already in the table are fetched again.
        /// </summary>
        public static Task<EslKeySyncResult> SyncKnownBleEslKeysAsync(bool forceRefresh = false, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return SyncEslKeysAsync(GetKnownBleEslMacs(), forceRefresh, cancellationToken);
        }

        public static async Task ValidateWorkspaceApiKeyAsync(string apiKey, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            // A blank key is rejected before any network call is made.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException("Workspace API key cannot be empty.", nameof(apiKey));
            }

            var client = HttpClientHelper.GetHttpClient(HttpClientHelper.ClientName.EWSClient);
            // The key is trimmed before sending and the response body is ignored; a rejected key
            // surfaces as the exception from SendCloudRequestAsync, whose message comes from
            // GetCloudErrorMessage.
            await SendCloudRequestAsync(client, () => CreateWorkspaceApiKeyValidationRequest(apiKey.Trim()), cancellationToken);
        }

        public static async Task<EslKeySyncResult> SyncEslKeysAsync(IEnumerable<MAC_Address> macs, bool forceRefresh = false, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            var result = new EslKeySyncResult();
            // Outside BLE-only mode nothing is synced; the result has all counts at zero and, with
            // no errors, reports Success.
            if (!SystemHelper.IsBleOnly)
            {
                return result;
            }

            if (macs == null)
            {
                return result;
            }

            // The keys table is read before the filter below asks which MACs already have a key.
            EslKeysTableHelper.ReadEslKeysTable(true);

            // Null, non-ESL and non-BLE entries are dropped and duplicates are collapsed by string
            // form, keeping the first. For example, one MAC listed twice plus one that already has
            // a key gives RequestedCount 1 when forceRefresh is false.
            var requestedMacs = macs
                .Where(m => m != null && m.IsValidEsl && m.IsBle)
                .GroupBy(m => m.ToString())
                .Select(g => g.First())
                .Where(m => forceRefresh || !EslKeysTableHelper.HasEslKeyInDatabase(m))
                .ToList();

            result.RequestedCount = requestedMacs.Count;
            // With nothing left to fetch there is no network call, but the stored total and key
            // statuses are still refreshed.
            if (requestedMacs.Count == 0)
            {
                result.TotalStoredCount = EslKeysTableHelper.GetEslKeyCount();
                EslController.RefreshBleKeyStatuses();
                return result;
            }

            var apiKey = GetWorkspaceApiKey();
            // A missing key is reported as an error entry rather than thrown, so Success becomes
            // false.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.Errors.Add("Missing ESL key sync API key.");
                EslController.RefreshBleKeyStatuses();
                return result;
            }

            var client = HttpClientHelper.GetHttpClient(HttpClientHelper.ClientName.EWSClient);
            foreach (var batch in Batch(requestedMacs, DefaultBatchSize))
            {
                // Checked between batches; a cancellation raised inside a batch is caught below as
                // an error, and this check then stops the loop before the next batch.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var response = await RequestBatchAsync(client, apiKey, batch, cancellationToken);
                    // FoundCount adds up the server's own figure rather than counting the entries
                    // in Keys.
                    result.FoundCount += response.FoundCount;
                    foreach (var scopedKey in response.Keys ?? new List<ScopedEslKeyDto>())
                    {
                        // Entries with a blank MAC or key are skipped without being recorded as
                        // errors.
                        if (string.IsNullOrWhiteSpace(scopedKey?.Mac) || string.IsNullOrWhiteSpace(scopedKey.Key))
                        {
                            continue;
                        }

                        var key = new MAC_Address(scopedKey.Mac);
                        // MACs returned by the server are validated again, so only valid BLE ESL
                        // addresses can reach the table.
                        if (!key.IsValidEsl || !key.IsBle)
                        {
                            continue;
                        }

                        // StoredCount rises only when the table update reports success.
                        if (EslKeysTableHelper.UpdateEslKeyInTable(key, scopedKey.Key))
                        {
                            result.StoredCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message is both recorded and logged, and the loop moves on, so a sync
                    // can end with some batches stored and some failed.
                    result.Errors.Add(ex.Message);
                    EslController.LogException("ESL key sync: " + ex.Message);
                }
            }

            // The table is saved once, after all batches, even when some of them failed;
            // TotalStoredCount is read after that save.
            EslKeysTableHelper.UpdateEslKeysTable();
            result.TotalStoredCount = EslKeysTableHelper.GetEslKeyCount();
            EslController.RefreshBleKeyStatuses();
            return result;
        }

        private static string GetWorkspaceApiKey()
        {
            return Properties.Settings.Default.DecryptedEslConnectApiKey;
        }

        /// <summary>
        /// Merges three sources keyed by the MAC's numeric value, so the first source that contains
        /// a MAC supplies its object; only IsBle is checked here, because SyncEslKeysAsync applies
        /// the IsValidEsl filter itself.
        /// </summary>
        private static List<MAC_Address> GetKnownBleEslMacs()
        {
            var macs = new Dictionary<ulong, MAC_Address>();
            foreach (var link in EslImageUpdater.EslList.List.Values)
            {
                if (link?.MAC?.IsBle == true && !macs.ContainsKey(link.MAC.Int64))
                {
                    macs.Add(link.MAC.Int64, link.MAC);
                }
            }

            // This source is enumerated while holding a lock on the collection itself, unlike the
            // other two.
            lock (EslNetworkController.EslList)
            {
                foreach (var label in EslNetworkController.EslList.Values)
                {
                    if (label?.MAC?.IsBle == true && !macs.ContainsKey(label.MAC.Int64))
                    {
                        macs.Add(label.MAC.Int64, label.MAC);
                    }
                }
            }

            // A null link list for a MAC counts as empty.
            foreach (var link in LinkTableHelper.IndexedLinksByMac.Values.SelectMany(links => links ?? new List<EslLink>()))
            {
                if (link?.MAC?.IsBle == true && !macs.ContainsKey(link.MAC.Int64))
                {
                    macs.Add(link.MAC.Int64, link.MAC);
                }
            }

            return macs.Values.ToList();
        }

        private static async Task<BatchEslKeysResponse> RequestBatchAsync(HttpClient client, string apiKey, IReadOnlyList<MAC_Address> macs, System.Threading.CancellationToken cancellationToken)
        {
            var responseBody = await SendCloudRequestAsync(client, () => CreateBatchRequest(apiKey, macs), cancellationToken);
            // A body that deserializes to null becomes an empty response, meaning zero found and
            // no keys.
            return JsonConvert.DeserializeObject<BatchEslKeysResponse>(responseBody) ?? new BatchEslKeysResponse();
        }

        private static async Task<string> SendCloudRequestAsync(HttpClient client, Func<HttpRequestMessage> createRequest, System.Threading.CancellationToken cancellationToken)
        {
            // A success returns the body, while a non-retryable status or a failure on the last
            // attempt throws. A retryable status or exception falls through to the delay. Trace:
            // 503, 503, 200 waits 1 s and 2 s and then returns the body, whereas a 401 throws at
            // once.
            for (var attempt = 1; attempt <= MaxRequestAttempts; attempt++)
            {
                try
                {
                    // A new request is built for every attempt because an HttpRequestMessage
                    // cannot be sent twice.
                    using (var request = createRequest())
                    using (var httpResponse = await client.SendAsync(request, cancellationToken))
                    {
                        // The body is read before the status is checked and is only used on
                        // success.
                        var responseBody = await httpResponse.Content.ReadAsStringAsync();

                        if (httpResponse.IsSuccessStatusCode)
                        {
                            return responseBody;
                        }

                        if (attempt >= MaxRequestAttempts || !IsRetryableStatusCode(httpResponse.StatusCode))
                        {
                            // This plain Exception is neither HttpRequestException nor
                            // TaskCanceledException, so the retry filter lets it propagate.
                            throw new Exception(GetCloudErrorMessage(httpResponse.StatusCode));
                        }
                    }
                }
                catch (Exception ex) when (attempt < MaxRequestAttempts && IsRetryableException(ex, cancellationToken))
                {
                }

                // Reached only after a retryable status or a swallowed exception; cancelling
                // during the wait throws out of the loop.
                await Task.Delay(GetRetryDelay(attempt), cancellationToken);
            }

            throw new Exception("ESLConnect Cloud request failed.");
        }

        /// <summary>
        /// Turns a failed status into the user-facing text that ends up in the thrown exception
        /// and, during a sync, in the result's Errors.
        /// </summary>
        private static string GetCloudErrorMessage(HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                    return "The workspace API key was rejected by ESLConnect Cloud. Generate a new workspace key in ESLConnect and replace the stored key.";
                case HttpStatusCode.Forbidden:
                    return "The workspace API key cannot access this workspace. Check that it belongs to the intended workspace and has key-sync access.";
                case HttpStatusCode.NotFound:
                    return "The ESLConnect Cloud key service was not found. Check the cloud endpoint or try again later.";
                case (HttpStatusCode)429:
                    return "ESLConnect Cloud is temporarily busy. Wait a moment and try again.";
                default:
                    // Any other status of 500 or above shares one message; anything else, such as
                    // 400, becomes "rejected the key request (HTTP 400)".
                    if ((int)statusCode >= 500)
                    {
                        return "ESLConnect Cloud is temporarily unavailable. Try again later.";
                    }

                    return $"ESLConnect Cloud rejected the key request (HTTP {(int)statusCode}).";
            }
        }

        private static HttpRequestMessage CreateBatchRequest(string apiKey, IReadOnlyList<MAC_Address> macs)
        {
            // The base address ends with a slash, so the relative path is appended to it; the key
            // header is set on each request, not on the shared client.
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(EslKeySyncEndpoint), "api/esls/keys"))
            {
                Headers =
                {
                    { "X-ESLConnect-API-Key", apiKey }
                }
            };

            // The body has the form {"macs":[...]}, with each MAC in its MAC_Address string form.
            var body = JsonConvert.SerializeObject(new BatchEslKeysRequest
            {
                Macs = macs.Select(m => m.ToString()).ToList()
            });

            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return request;
        }

        private static HttpRequestMessage CreateWorkspaceApiKeyValidationRequest(string apiKey)
        {
            // A bodiless GET that carries only the key header; the caller only uses its status
            // code.
            return new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(EslKeySyncEndpoint), WorkspaceApiKeyValidationPath))
            {
                Headers =
                {
                    { "X-ESLConnect-API-Key", apiKey }
                }
            };
        }

        private static bool IsRetryableStatusCode(HttpStatusCode statusCode)
        {
            // Only 408, 429 and 5xx are retried, so 401, 403 and 404 fail on the first attempt.
            return statusCode == HttpStatusCode.RequestTimeout ||
                statusCode == (HttpStatusCode)429 ||
                (int)statusCode >= 500;
        }

        private static bool IsRetryableException(Exception ex, System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation requested by the caller is never retried, but a TaskCanceledException
            // without it, such as an HttpClient timeout, is retried.
            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            return ex is HttpRequestException || ex is TaskCanceledException;
        }

        private static TimeSpan GetRetryDelay(int attempt)
        {
            // The wait grows linearly: 1 s after the first attempt and 2 s after the second.
            return TimeSpan.FromSeconds(attempt);
        }

        private static IEnumerable<List<T>> Batch<T>(IReadOnlyList<T> items, int batchSize)
        {
            // The final batch may be shorter than batchSize, and an empty list yields no batches.
            for (var index = 0; index < items.Count; index += batchSize)
            {
                yield return items.Skip(index).Take(batchSize).ToList();
            }
        }

        private sealed class BatchEslKeysRequest
        {
            [JsonProperty("macs")]
            public IReadOnlyList<string> Macs { get; set; }
        }

        private sealed class BatchEslKeysResponse
        {
            [JsonProperty("requestedCount")]
            public int RequestedCount { get; set; }

            [JsonProperty("foundCount")]
            public int FoundCount { get; set; }

            /// <summary>
            /// The empty default only covers a missing "keys" property; an explicit null still
            /// arrives as null, which the sync loop guards against.
            /// </summary>
            [JsonProperty("keys")]
            public List<ScopedEslKeyDto> Keys { get; set; } = new List<ScopedEslKeyDto>();
        }

        private sealed class ScopedEslKeyDto
        {
            [JsonProperty("mac")]
            public string Mac { get; set; }

            [JsonProperty("key")]
            public string Key { get; set; }
        }

        /// <summary>
        /// RequestedCount is counted after filtering, FoundCount comes from the server, StoredCount
        /// counts successful table updates and TotalStoredCount is the table size at the end.
        /// Success means no error was recorded, so an early return with nothing to fetch also
        /// counts as success.
        /// </summary>
        public sealed class EslKeySyncResult
        {
            public int RequestedCount { get; set; }
            public int FoundCount { get; set; }
            public int StoredCount { get; set; }
            public int TotalStoredCount { get; set; }
            public List<string> Errors { get; } = new List<string>();
            public bool Success => Errors.Count == 0;
        }
    }
}
