using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Provides global, reusable HttpClient instances to prevent socket exhaustion.
    /// </summary>
    public static class HttpClientHelper
    {
        /// <summary>
        /// Both shared clients are created lazily on first use and then reused for the life of the
        /// process.
        /// </summary>
        private static HttpClient? _ewsClient;
        private static HttpClient? _noVerification;
        private static IHttpClientFactory? _httpClientFactory;

        /// <summary>
        /// The member names double as the named-client strings passed to
        /// IHttpClientFactory.CreateClient.
        /// </summary>
        public enum ClientName
        {
            EWSClient,
            NoVerification
        }

        /// <summary>
        /// Gets the shared HttpClient for general web server communication (EWS).
        /// </summary>
        private static HttpClient EwsClient
        {
            get
            {
                if (_ewsClient == null)
                {
                    _ewsClient = new HttpClient(new HttpClientHandler
                    {
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    });
                    _ewsClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Mivanix_ESL_Controller", (Assembly.GetAssembly(typeof(EslController))?.GetName().Version ?? new Version(0, 0)).ToString()));
                }
                return _ewsClient;
            }
        }

        /// <summary>
        /// Gets the shared HttpClient that ignores SSL certificate errors.
        /// </summary>
        private static HttpClient NoVerification
        {
            get
            {
                if (_noVerification == null)
                {
                    // The validation callback returns true for every certificate, so TLS
                    // certificate errors never fail a request made through this client.
                    _noVerification = new HttpClient(new HttpClientHandler
                    {
                        ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => true,
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    });
                    _noVerification.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Mivanix_ESL_Controller", (Assembly.GetAssembly(typeof(EslController))?.GetName().Version ?? new Version(0, 0)).ToString()));
                }
                return _noVerification;
            }
        }

        /// <summary>
        /// Initializes the helper with an optional IHttpClientFactory.
        /// </summary>
        public static void Initialize(IHttpClientFactory httpClientFactory)
        {
            // Once a factory is set, every later GetHttpClient call creates its client through it,
            // and the shared instances are no longer handed out.
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Returns the appropriate HttpClient instance based on the requested client name,
        /// using the IHttpClientFactory if available.
        /// </summary>
        /// <param name="name">The identifier for the HttpClient configuration.</param>
        /// <returns>The corresponding shared HttpClient instance.</returns>
        public static HttpClient GetHttpClient(ClientName? name)
        {
            // A null name selects the EWS client.
            switch (name ?? ClientName.EWSClient)
            {
                case ClientName.EWSClient:
                    // Named-client strings must match the names registered with the factory, or
                    // the factory's default configuration is returned instead.
                    if (_httpClientFactory != null) return _httpClientFactory.CreateClient("EWSClient");
                    return EwsClient;
                case ClientName.NoVerification:
                    if (_httpClientFactory != null) return _httpClientFactory.CreateClient("NoVerification");
                    return NoVerification;
                default:
                    return EwsClient;
            }
        }
    }
}
