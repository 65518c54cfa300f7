namespace SOLNOTEC.Support
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;

    /// <summary>
    /// HTTP client for GET requests against one base address.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        /// <summary>
        /// Logs console messages.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Logs exceptions.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Log each response body?
        /// </summary>
        private readonly bool traceRx;

        /// <summary>
        /// Client of the linked base address.
        /// </summary>
        private HttpClient client;

        /// <summary>
        /// Base address requests are resolved against.
        /// </summary>
        private Uri baseAddress;

        /// <summary>
        /// Credentials sent with each request.
        /// </summary>
        private AuthenticationHeaderValue authorization;

        /// <summary>
        /// Last response.
        /// </summary>
        private HttpResponseMessage response;

        /// <summary>
        /// Initializes a new instance of the <see cref="SOLNOTECHttp"/> class.
        /// </summary>
        /// <param name="traceRx">true to log each response body.</param>
        public SOLNOTECHttp(bool traceRx)
        {
            this.traceRx = traceRx;
        }

        /// <summary>
        /// Gets the last response, null when no response came back.
        /// </summary>
        public HttpResponseMessage Response { get => response; }

        /// <summary>
        /// Sends Basic credentials with each request.
        /// </summary>
        /// <param name="user">user name.</param>
        /// <param name="password">password.</param>
        public void AddBasicAuthentication(string user, string password)
        {
            authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        }

        /// <summary>
        /// Sets the base address that requests go to.
        /// </summary>
        /// <param name="baseUrl">absolute base address.</param>
        /// <param name="timeoutSeconds">seconds allowed for each request.</param>
        /// <param name="contentType">content type accepted.</param>
        /// <returns>true if the base address is valid else false.</returns>
        public bool Link(string baseUrl, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke($"SOLNOTECHttp: Link U:{baseUrl}");
            Dispose();
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out baseAddress))
            {
                return false;
            }

            client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
            return true;
        }

        /// <summary>
        /// Gets the body at the path, trying again while no response comes back.
        /// </summary>
        /// <param name="path">path relative to the base address.</param>
        /// <param name="attempts">number of tries.</param>
        /// <returns>the body of the response, empty when none came back.</returns>
        public string getString(string path, int attempts)
        {
            for (int i = 1; i <= attempts; i++)
            {
                response?.Dispose();
                response = null;
                try
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseAddress, path));
                    request.Headers.Authorization = authorization;
                    response = client.SendAsync(request).GetAwaiter().GetResult();
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (traceRx)
                    {
                        onConsole?.Invoke($"SOLNOTECHttp: {path} {(int)response.StatusCode} {body}");
                    }

                    return body;
                }
                catch (Exception ex)
                {
                    onException?.Invoke($"SOLNOTECHttp: getString {path} attempt {i}", ex);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Releases the client.
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}
