/*
 * Wraps the outcome of an HTTP call as a status code, a raw body and any exception, and a typed
 * Data property carries a parsed model. Extension helpers read the status as an enum, test it
 * against the 2xx range, parse the body into string pairs, or throw when the call failed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using RestSharp;

namespace Jalsatro.Api
{
    public class ApiResponse
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }
        public Exception Exception { get; set; }
    }

    public class ApiResponse<T> : ApiResponse
    {
        public T Data { get; set; }
    }

    public static class ApiExtensions
    {
        public static HttpStatusCode GetHttpStatus(this ApiResponse response)
        {
            return (HttpStatusCode)response.StatusCode;
        }

        public static bool HasStatus(this ApiResponse response, HttpStatusCode code)
        {
            return response.StatusCode == (int)code;
        }

        public static bool IsSuccess(this ApiResponse response)
        {
            // Only 200 through 299 count as success: 299 passes, 300 fails, and a status of 0 also
            // fails.
            return response.StatusCode >= 200 && response.StatusCode < 300;
        }

        public static bool IsSuccess(this HttpStatusCode statusCode)
        {
            var c = (int) statusCode;
            return c >= 200 && c < 300;
        }

        public static Dictionary<string, string> GetBodyValues(this ApiResponse response)
        {
            try
            {
                return SimpleJson.DeserializeObject<Dictionary<string, string>>(response.Body);
            }
            catch(Exception)
            {
                // Any parse error gives an empty dictionary rather than an exception, so bad JSON
                // and an empty object look the same to callers.
                return new Dictionary<string, string>();
            }
        }

        public static void ThrowIfNotSucceeded(this ApiResponse response)
        {
            if (!response.IsSuccess())
                throw new WebException($"API Error: {response.GetHttpStatus()}", response.Exception);
        }
    }
}
