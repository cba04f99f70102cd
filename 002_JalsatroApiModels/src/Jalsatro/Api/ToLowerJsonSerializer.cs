/*
 * Wraps RestSharp's JSON serializer so that serialized bodies come out in lowercase, and passes
 * the other settings through to the wrapped instance.
 */
using RestSharp.Serializers;
using RestSharp.Serialization.Json;

namespace Jalsatro.Api
{
    public class ToLowerJsonSerializer : ISerializer
    {
        /// <summary>
        /// The constructor creates this instance once; RootElement, DateFormat and ContentType read
        /// and write its settings directly.
        /// </summary>
        private JsonSerializer json;

        public ToLowerJsonSerializer()
        {
            json = new JsonSerializer();
        }

        public string Serialize(object obj)
        {
            // The whole text is lowercased, values as well as names: {"Name":"Ab"} becomes
            // {"name":"ab"}.
            return json.Serialize(obj).ToLower();
        }

        public string RootElement { 
            get { return json.RootElement; } 
            set { json.RootElement = value; }
         }

        /// <summary>
        /// XML only; the JSON serializer has no namespace, so the value is just kept.
        /// </summary>
        public string Namespace { get; set; }

        public string DateFormat { 
            get { return json.DateFormat; } 
            set { json.DateFormat = value; }
         }

        public string ContentType { 
            get { return json.ContentType; }
            set { json.ContentType = value; }
         }
    }
}
