/*
 * Sends HTTP requests for event actions and turns each reply into an EslServerApiObject.
 * EslWebRequestAsync builds a text body that carries an x-api-key content header, appends the
 * parameters to the URI and hands the request to SendURI. SendURI picks a client with
 * IsLocalLoopBackUri and applies the caller's extra headers through AddRequestHeaders and
 * ParseRequestHeaders. It then parses the body and copies any x-api-key reply header into the
 * result. Errors raised while sending or reading reach the caller only as a Result text.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace Mivanix.EslControl
{
    public static class EslWebClient
    {
        /// <summary>
        /// Used for every target that is not this server's own loopback port. Its 5-second timeout
        /// is set at construction, before any request is made.
        /// </summary>
        private static readonly HttpClient VerifyingHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        //https://stackoverflow.com/questions/15271890/c-sharp-httpclient-with-client-certificate
        static async Task<EslServerApiObject> SendURI(Uri u, HttpMethod method, HttpContent c, string? headers)
        {
            EslServerApiObject eslServerApiObject = new();
            string? XApiKey = null;

            HttpClient? httpClient;
            // Loopback targets on this server's configured ports use the shared NoVerification
            // client from HttpClientHelper. All other targets use VerifyingHttpClient.
            if (IsLocalLoopBackUri(u.AbsoluteUri))
            {
                httpClient = HttpClientHelper.GetHttpClient(HttpClientHelper.ClientName.NoVerification);
                // The shared client takes its timeout once: it refuses changes after its first request.
                if (httpClient.Timeout != TimeSpan.FromSeconds(5))
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
            }
            else
            {
                httpClient = VerifyingHttpClient;
            }
            HttpRequestMessage requestMessage = new HttpRequestMessage(method, u);
            // The accepted reply type follows the WebServiceProtocolXml setting: application/xml
            // when true, application/json otherwise.
            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(Properties.Settings.Default.WebServiceProtocolXml ? "application/xml" : "application/json"));

            // Content is attached before AddRequestHeaders runs because a caller-supplied
            // Content-Type is set on the content, and that step throws FormatException when there
            // is no content.
            if(c != null)
                requestMessage.Content = c;
            AddRequestHeaders(requestMessage, headers);
            var result = await httpClient.SendAsync(requestMessage);

            if (result.IsSuccessStatusCode)
            {
                Stream xmlStream = await result.Content.ReadAsStreamAsync();
                using (xmlStream)
                {
                    using (StreamReader streamReader = new StreamReader(xmlStream, Encoding.UTF8))
                    {
                        try
                        {
                            // The whole body is read as a string so it can be searched. It is then
                            // wrapped in a fresh UTF-8 MemoryStream for the EslServerApiObject
                            // stream constructor.
                            string response = await result.Content.ReadAsStringAsync();
                            try
                            {
                                using (var xmlStreamNew = new MemoryStream(Encoding.UTF8.GetBytes(response)))
                                {
                                    // Only a body that contains "eslserverapiobject", in any
                                    // letter case, is parsed. Any other successful body, such as
                                    // plain text, gets the fixed "Non-EslServerApiObject response"
                                    // result.
                                    if (response.ToLower().Contains("eslserverapiobject"))
                                        eslServerApiObject = new EslServerApiObject(xmlStreamNew);
                                    else
                                        eslServerApiObject = new EslServerApiObject() { Result = "Non-EslServerApiObject response" };
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                // An InvalidOperationException from the constructor is treated
                                // like a non-matching body. Any other parse exception puts its
                                // message into Result.
                                eslServerApiObject = new EslServerApiObject() { Result = "Non-EslServerApiObject response" };
                            }
                            catch (Exception ex)
                            {
                                eslServerApiObject = new EslServerApiObject() { Result = "Error parsing response: " + ex.Message };
                            }



                            // The key is looked up in the response headers first and then in the
                            // content headers, and the first value found is used. An empty or
                            // missing key leaves XApiKey on the result unset.
                            if (result.Headers?.TryGetValues("x-api-key", out var keyValues) ?? false)
                            {
                                XApiKey = keyValues.FirstOrDefault();
                            }
                            else if(result.Content?.Headers?.TryGetValues("x-api-key", out IEnumerable<string>? keyValuesContent) ?? false)
                            {
                                XApiKey = keyValuesContent.FirstOrDefault();
                            }
                            
                            if(!string.IsNullOrEmpty(XApiKey))
                            {
                                eslServerApiObject.XApiKey = XApiKey;
                            }    
                        }
                        catch (Exception ex)
                        {
                            // An error outside the inner parse, such as a failure reading the body
                            // or looking up the headers, returns a new result that holds only the
                            // error text.
                            return new EslServerApiObject() { Result = "Error parsing response: " + ex.Message };
                        }
                    }

                }
            }
            else
                throw new Exception($"HTTP {result.StatusCode}: {await result.Content.ReadAsStringAsync()}");
            return eslServerApiObject;

        }

        /// <summary>
        /// Applies the caller's headers one at a time. Content-Type replaces the content's media
        /// type. For any other name, existing values are removed from both the request and content
        /// header sets, so the caller's value replaces them rather than being appended. For
        /// example, an x-api-key given here replaces the one EslWebRequestAsync put on the content
        /// and is sent as a request header instead.
        /// </summary>
        private static void AddRequestHeaders(HttpRequestMessage message, string? headers)
        {
            foreach (KeyValuePair<string, string> header in ParseRequestHeaders(headers))
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content == null)
                        throw new FormatException("Content-Type requires HTTP request content.");

                    // MediaTypeHeaderValue.Parse throws FormatException for a malformed value such
                    // as "json", which has no slash.
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                }
                else
                {
                    if (message.Headers.TryGetValues(header.Key, out _))
                        message.Headers.Remove(header.Key);
                    if (message.Content != null && message.Content.Headers.TryGetValues(header.Key, out _))
                        message.Content.Headers.Remove(header.Key);

                    // The request headers are tried first, and the content headers only when the
                    // request headers reject the name. If both refuse it, FormatException is
                    // thrown.
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) &&
                        (message.Content == null || !message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value)))
                    {
                        throw new FormatException($"Invalid HTTP header '{header.Key}'.");
                    }
                }
            }
        }

        /// <summary>
        /// Accepts either a JSON object with string values or "Name: Value" lines separated by LF
        /// or CRLF. Empty or whitespace input gives an empty dictionary. Example: "Accept:
        /// text/plain\nX-Id: 7" gives Accept mapped to text/plain and X-Id mapped to 7.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> ParseRequestHeaders(string? headers)
        {
            if (string.IsNullOrWhiteSpace(headers))
                return new Dictionary<string, string>();

            string normalizedHeaders = headers.Trim();
            if (normalizedHeaders.StartsWith("{"))
            {
                // The JSON form uses the default case-sensitive comparer, so names that differ
                // only in letter case stay as separate entries.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(normalizedHeaders) ??
                       new Dictionary<string, string>();
            }

            // The line form ignores letter case, so "X-A: 1" followed by "x-a: 2" leaves one entry
            // with the value 2.
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (string headerLine in normalizedHeaders.Replace("\r\n", "\n").Split('\n'))
            {
                string trimmed = headerLine.Trim();
                if (trimmed.Length == 0)
                    continue;

                // The line is split on the first colon only, so values may contain colons: "Host:
                // a:8080" gives the name Host and the value a:8080. A line with no colon, or one
                // that starts with a colon, throws FormatException.
                int separatorIndex = trimmed.IndexOf(':');
                if (separatorIndex <= 0)
                    throw new FormatException($"Invalid HTTP header '{trimmed}'. Expected 'Name: Value'.");

                result[trimmed.Substring(0, separatorIndex).Trim()] = trimmed.Substring(separatorIndex + 1).Trim();
            }

            return result;
        }

        public static bool IsLocalLoopBackUri(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsedUri))
                return false;

            bool localHost = parsedUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                             parsedUri.Host == "127.0.0.1" ||
                             parsedUri.Host == "::1";

            // && binds tighter than ||, so each scheme is paired only with its own port check.
            bool serverPort = parsedUri.Scheme == Uri.UriSchemeHttp &&
                              (parsedUri.IsDefaultPort && EslController.HttpPort == 80 ||
                               parsedUri.Port == EslController.HttpPort) ||
                              parsedUri.Scheme == Uri.UriSchemeHttps &&
                              (parsedUri.IsDefaultPort && EslController.HttpsPort == 443 ||
                               parsedUri.Port == EslController.HttpsPort);

            return localHost && serverPort;
        }

        /// <summary>
        /// Same as the full overload, but without extra headers.
        /// </summary>
        public static Task<EslServerApiObject> EslWebRequestAsync(string URI, string Method, ExtTriggerEvent Event, string Parameters, string XApiKey, string Body)
        {
            return EslWebRequestAsync(URI, Method, Event, Parameters, XApiKey, Body, null);
        }

        public static async Task<EslServerApiObject> EslWebRequestAsync(string URI, string Method, ExtTriggerEvent Event, string Parameters, string XApiKey, string Body, string? Headers)
        {
            StringContent? ContentSet = new StringContent(Body);
            // When XApiKey is empty, a loopback target gets AccountTableHelper.LocalApiKey and any
            // other target gets no key header.
            if (XApiKey == "" && IsLocalLoopBackUri(URI))
            {
                ContentSet.Headers.Add("x-api-key", AccountTableHelper.LocalApiKey);
            }
            else if (XApiKey != "")
            {
                ContentSet.Headers.Add("x-api-key", XApiKey);
            }

            // These lines run outside the try block, so a malformed URI or an invalid Method
            // throws to the caller instead of becoming a Result message.
            var u = new Uri(URI + "/" + Parameters);
            var parsedMethod = new HttpMethod(Method);

            try
            {
                // Performs the request, processes it, dispose the response, and returns the processed result with .Result property
                return await SendURI(u, parsedMethod, ContentSet, Headers);
            }
            catch (Exception ex)
            {
                // Send and status failures are logged through Trace and returned as a result whose
                // Result names the method, the target and the error.
                Trace.WriteLine($"{Method} {URI}/{Parameters} failed: {ex.Message}");
                return new EslServerApiObject { Result = $"{Method} {URI}/{Parameters}: {ex.Message}" };
            }
        }
    }
}
