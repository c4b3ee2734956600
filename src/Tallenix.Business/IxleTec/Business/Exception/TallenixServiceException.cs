/*
 * Carries a failed call's status code, full body text and headers; the message adds the status and
 * at most the first 512 characters of the body, while ToString prints the full body before the
 * base text.
 */
using System;
using System.Collections.Generic;

namespace IxleTec.Business.Exception
{
    public class TallenixServiceException : System.Exception
    {
        public int StatusCode { get; private set; }
        public string Response { get; private set; }
        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; private set; }

        /// <summary>
        /// A body of 2000 characters puts only its first 512 into Message, while Response keeps all
        /// 2000.
        /// </summary>
        public TallenixServiceException(string message, int statusCode, string response,
            IReadOnlyDictionary<string, IEnumerable<string>> headers, System.Exception innerException)
            : base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + response.Substring(0, response.Length >= 512 ? 512 : response.Length), innerException)
        {
            this.StatusCode = statusCode;
            this.Response = response;
            this.Headers = headers;
        }

        public override string ToString()
        {
            return string.Format("HTTP Response: \n\n{0}\n\n{1}", Response, base.ToString());
        }
    }

    /// <summary>
    /// Variant that also carries a typed result object next to the status details.
    /// </summary>
    public class TallenixServiceException<TResult> : TallenixServiceException
    {
        public TResult Result { get; private set; }

        public TallenixServiceException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, TResult result, System.Exception innerException)
            : base(message, statusCode, response, headers, innerException)
        {
            Result = result;
        }
    }
}
