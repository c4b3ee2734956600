/*
 * Sends JSON requests over one HttpClient per instance and turns replies into typed objects or a
 * service exception. SendRequestAsync serializes the body with lazily built settings and runs the
 * PrepareRequest and ProcessResponse hooks around the send. On success it gathers headers and
 * hands the reply to ReadObjectResponseAsync; on failure it reads the body and throws with the
 * status code. Derived proxies only build a body and choose the URL, reply type and method.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using IxleTec.Business.Exception;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Runtime.Serialization;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace IxleTec.Business.Base
{
    

    public abstract class BaseServices
    {
        /// <summary>
        /// Built on first use rather than in the constructor, so the virtual
        /// UpdateJsonSerializerSettings runs once and after any derived constructor has finished.
        /// </summary>
        private readonly Lazy<JsonSerializerSettings> _settings;
        private readonly HttpClient _httpClient;


        /// <summary>
        /// Each instance made this way owns a fresh HttpClient, so separate proxies share no
        /// connections or default headers.
        /// </summary>
        protected BaseServices()
            : this(new HttpClient(new HttpClientHandler()))
        {
            
        }
        protected BaseServices(HttpClient httpClient)
        {
            // A client passed in must not have sent a request yet, because HttpClient rejects a
            // Timeout change once it has started one.
            _httpClient = httpClient ?? throw new ArgumentNullException("httpClient");

            // The ten-minute timeout is the outer limit; a call without its own token is cut off
            // sooner by the two-minute DefaultCancellation.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
            _httpClient.MaxResponseContentBufferSize = 2147480000;
            _settings = new Lazy<JsonSerializerSettings>(() => CreateSerializerSettings());
            ConfigureNoCacheHeaders();
        }

        private void ConfigureNoCacheHeaders()
        {
            var headers = HttpClient.DefaultRequestHeaders;
            // Adds no-cache only when the client has no Cache-Control yet, so a client passed in
            // with its own setting keeps it.
            if (headers.CacheControl == null)
            {
                headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true
                };
            }
        }

        private JsonSerializerSettings CreateSerializerSettings()
        {
            var settings = new JsonSerializerSettings
            {
                DateFormatHandling = Newtonsoft.Json.DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Local,
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Serialize
            };
            UpdateJsonSerializerSettings(settings);
            return settings;
        }

        static protected CancellationToken DefaultCancellation
        {
            // Each read makes a new token that cancels two minutes after it is read, so the limit
            // counts from the start of that call.
            get => new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token;
        }
        protected JsonSerializerSettings JsonSerializerSettings
        {
            get { return _settings.Value; }
        }
        /// <summary>
        /// Hook that sees the settings once, when they are first built; changes made here apply to
        /// every later request body and reply of this instance.
        /// </summary>
        public virtual void UpdateJsonSerializerSettings(JsonSerializerSettings settings)
        {
        }

        /// <param name="request">The HTTP request.</param>
        /// <param name="url">The request URL.</param>
        public virtual void PrepareRequest(HttpClient client, HttpRequestMessage request, string url)
        {
        }

        /// <param name="request">The HTTP request.</param>
        /// <param name="urlBuilder">The request URL builder.</param>
        public virtual void PrepareRequest(HttpClient client, HttpRequestMessage request, StringBuilder urlBuilder)
        {
        }

        /// <param name="response">The HTTP response.</param>
        public virtual void ProcessResponse(HttpClient client, HttpResponseMessage response)
        {
        }

        public bool ReadResponseAsString { get; set; }

        public HttpClient HttpClient { get => _httpClient; }

        /// <summary>
        /// A missing response or body yields default(T) and an empty text instead of an error. A
        /// body that is not valid JSON for T becomes a TallenixServiceException that keeps the
        /// real status code.
        /// </summary>
        protected virtual async Task<ObjectResponseResult<T>> ReadObjectResponseAsync<T>(HttpResponseMessage response, IReadOnlyDictionary<string, IEnumerable<string>> headers)
        {
            if (response == null || response.Content == null)
            {
                return new ObjectResponseResult<T>(default(T), string.Empty);
            }

            var responseText = await response.Content.ReadAsStringAsync();
            try
            {
                var typedBody = JsonConvert.DeserializeObject<T>(responseText, JsonSerializerSettings);
                return new ObjectResponseResult<T>(typedBody, responseText);
            }
            catch (Newtonsoft.Json.JsonException exception)
            {
                var message = "Failed to deserialize response as " + typeof(T).FullName + ".";
                throw new TallenixServiceException(message, (int)response.StatusCode, responseText, headers, exception);
            }
        }

        /// <summary>
        /// Enums give their EnumMember value or else their name, bools give lower-case true or
        /// false, byte arrays give Base64, and other arrays join their items, converted the same
        /// way, with commas: new[] { true, false } becomes "true,false".
        /// </summary>
        public string ConvertToString(object value, CultureInfo cultureInfo)
        {
            if (value is Enum)
            {
                string name = Enum.GetName(value.GetType(), value);
                // An enum value with no named member gets a null name and falls through to
                // Convert.ToString, which yields its number.
                if (name != null)
                {
                    FieldInfo field = value.GetType().GetField(name);
                    EnumMemberAttribute attr = field?.GetCustomAttribute<EnumMemberAttribute>();

                    return attr?.Value != null ? attr.Value : name;
                }
            }

            else if (value is bool) { return ((bool)value).ToString(cultureInfo).ToLowerInvariant(); }
            else if (value is byte[]) { return Convert.ToBase64String((byte[])value); }
            else if (value is Array)
            {
                var array = (Array)value;
                return string.Join(",", array.OfType<object>().Select(o => ConvertToString(o, cultureInfo)));
            }

            return Convert.ToString(value, cultureInfo) ?? "";
        }

        protected struct ObjectResponseResult<T>
        {
            public ObjectResponseResult(T responseObject, string responseText)
            {
                this.Object = responseObject;
                this.Text = responseText;
            }

            public T Object { get; }

            public string Text { get; }
        }

        /// <summary>
        /// Sends requestBody as JSON and parses the reply as T. Any non-success status throws
        /// TallenixServiceException with the body text.
        /// </summary>
        public async Task<T> SendRequestAsync<T>(string url, object requestBody, HttpMethod method, CancellationToken cancellationToken)
        {
            // CancellationToken.None also equals default, so passing it still gets the two-minute
            // limit rather than none.
            if(cancellationToken == default)
                cancellationToken = DefaultCancellation;

            // A relative url resolves against the client's BaseAddress; the proxies pass URLs
            // built on ServerURL.
            using var request = new HttpRequestMessage()
            {
                Method = method,
                RequestUri = new Uri(url, UriKind.RelativeOrAbsolute),
                Content = requestBody != null ?
                    new StringContent(JsonConvert.SerializeObject(requestBody, JsonSerializerSettings)) : null
            };

            // A null body sends no content and so no Content-Type header; DeleteAsync sends its
            // request this way.
            if (request.Content != null)
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

            // Runs after the body and Content-Type are set, so an override can change either
            // before the send.
            PrepareRequest(HttpClient, request, url);
            // ResponseHeadersRead returns as soon as headers arrive; the body is read later, while
            // the response is still undisposed.
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            ProcessResponse(HttpClient, response);

            if (response.IsSuccessStatusCode)
            {
                // Response headers are copied first, then content headers with at least one value
                // overwrite any entry with the same key.
                var headers = response.Headers.ToDictionary(h => h.Key, h => h.Value);

                if (response.Content?.Headers != null)
                {
                    foreach (var item in response.Content.Headers)
                        if (item.Value != null && item.Value.Any())
                            headers[item.Key] = item.Value;
                }

                var result = await ReadObjectResponseAsync<T>(response, headers);
                return result.Object;
            }
            else
            {
                var responseData = response.Content == null ? null : await response.Content.ReadAsStringAsync();
                // Unlike the success path, only the response headers go into the exception, not
                // the content headers.
                var headers = response.Headers.ToDictionary(h => h.Key, h => h.Value);
                throw new TallenixServiceException($"The HTTP status code of the response was not expected ({(int)response.StatusCode}).",
                (int)response.StatusCode, responseData, headers, null);
            }

        }
    }
}
