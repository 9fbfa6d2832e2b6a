/*
 * Carries the reader name from a JSON request that selects a reader.
 */
using Newtonsoft.Json;

namespace RalviVan.Wrapper.JsonClassSupport
{
    public class SelectReader
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string readerName { get; set; }
    }
}
