/*
 * Holds the page, offset, command code and wait value of a read request, carried inside ReadNFC.
 */
using Newtonsoft.Json;

namespace RalviVan.Wrapper.JsonClassSupport
{
    public class ReadCommand
    {
        /// <summary>
        /// A JSON null here is skipped, so the int keeps 0.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int page { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int offset { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int command { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int wait { get; set; }
    }
}
