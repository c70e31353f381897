using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace MelveVo.Plugin.Marketplace.Cdon.Services
{
    /// <summary>
    /// Represents any CDON HTTP response (success or failure).
    /// </summary>
    public class CdonResponse<TResult>
    {
        /// <summary>Whether the call succeeded.</summary>
        public bool IsSuccess { get; set; }
        /// <summary>HTTP status code returned by CDON (0 if the request never reached the server).</summary>
        public int StatusCode { get; set; }
        /// <summary>HTTP method, e.g. GET / POST / PUT.</summary>
        public string Method { get; set; }
        /// <summary>Fully qualified request URL.</summary>
        public string Url { get; set; }
        /// <summary>The JSON request body that was sent, as a raw string.</summary>
        public string RequestBody { get; set; }
        /// <summary>The raw response body received from CDON, as a string.</summary>
        public string Body { get; set; }
        /// <summary>The deserialised response, if the call succeeded.</summary>
        public TResult Data { get; set; }
        /// <summary>Error message/details if the call did not succeed.</summary>
        public string Error { get; set; }
        /// <summary>
        /// CDON's machine-readable error code, when the response body contained one.
        /// </summary>
        public string ErrorCode { get; set; }
        /// <summary>
        /// CDON's rate-limit policy, when CDON returned one.
        /// </summary>
        public string RateLimitPolicy { get; set; }
        /// <summary>
        /// Round-trip time of the request in whole milliseconds.
        /// </summary>
        public int DurationMs { get; set; }
        /// <summary>True when the error code is CDON's rate-limit error code.</summary>
        public bool IsRateLimited => string.Equals(ErrorCode, CdonDefaults.RateLimitErrorCode, StringComparison.Ordinal);

        /// <summary>
        /// Renders this response as a multi-line, human-readable block suitable for a
        /// status-log message: method and URL, then the request body, then the status
        /// line, the response body and the error. Empty bodies and errors are omitted;
        /// the result is truncated to the maximum logged length.
        /// </summary>
        public string FormatDetails()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"{Method} {Url}");

            if (!string.IsNullOrEmpty(RequestBody))
                sb.AppendLine(PrettyJson(RequestBody));

            sb.AppendLine();
            sb.AppendLine(StatusCode > 0 ? $"HTTP {StatusCode} in {DurationMs} ms" : "(no response from server)");

            if (!string.IsNullOrEmpty(Body))
                sb.AppendLine(PrettyJson(Body));

            if (!string.IsNullOrEmpty(Error))
            {
                sb.AppendLine();
                sb.AppendLine($"Error: {Error}");
            }

            return CdonLogService.Truncate(sb.ToString().TrimEnd(), CdonDefaults.MaxLoggedBodyLength);
        }

        /// <summary>
        /// Re-indents a JSON string using the plugin's serializer settings.
        /// Returns the original string unchanged if it does not parse as JSON.
        /// </summary>
        private static string PrettyJson(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<JToken>(json, CdonHttpClient.SerializerSettings)
                    ?.ToString(Formatting.Indented) ?? json;
            }
            catch { return json; }
        }
    }
}
