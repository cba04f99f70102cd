/*
 * Reads a GUID field from a JSON token. Returns Guid.Empty when the field is absent or its string
 * is null or empty.
 */
using System;
using Newtonsoft.Json.Linq;
using Jalsatro.WinClient.Business;

namespace Jalsatro.WinClient.Extensions
{
    public static class JsonExtensions
    {
        public static Guid GetGuidSafe(this JToken token, string field)
        {
            var container = token[field];

            if (container == null)
            {
                return Guid.Empty;
            }

            var value = container.Value<string>();

            if (String.IsNullOrEmpty(value))
            {
                return Guid.Empty;
            }
            // Non-empty text that is not in a GUID format makes the Guid constructor throw
            // FormatException.
            return new Guid(value);
        }
    }
}
