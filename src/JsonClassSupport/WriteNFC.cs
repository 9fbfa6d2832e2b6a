/*
 * Holds the pages to write as a raw JObject rather than typed PageValue entries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalviVan.Wrapper.JsonClassSupport
{
    public class WriteNFC
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public JObject pagesToWrite { get; set; }
    }
}
