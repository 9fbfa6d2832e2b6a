/*
 * Describes one named field: the page it sits on, its byte offset and size, a type string, and
 * optional default and current values, all mapped to and from JSON.
 */
using Newtonsoft.Json;

namespace RalviVan.Wrapper.JsonClassSupport
{
    public class PageValue
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string name { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string type { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int page { get; set; }

        /// <summary>
        /// Nullable, so a missing default stays null, and on writing a null default is left out
        /// rather than sent as 0.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? defValue { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int offset { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int size { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? value { get; set; }
    }
}
