/*
 * Pairs an untyped JObject of pages to read with a typed ReadCommand, both mapped from JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalviVan.Wrapper.JsonClassSupport
{
    public class ReadNFC
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public JObject pagesToRead { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ReadCommand readCommand { get; set; }
    }
}
