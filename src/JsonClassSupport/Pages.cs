/*
 * Wraps the JSON object under the key pages, mapping each field name to its PageValue.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RalviVan.Wrapper.JsonClassSupport
{
    public class Pages
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, PageValue> pages { get; set; }
    }
}
