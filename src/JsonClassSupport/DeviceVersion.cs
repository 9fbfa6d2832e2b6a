using Newtonsoft.Json;

namespace RalviVan.Wrapper.JsonClassSupport
{
    /// <summary>
    /// Ignore skips a JSON null when reading, so GALSABEXVersion stays 0 instead of throwing.
    /// </summary>
    public class DeviceVersion
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int GALSABEXVersion { get; set; }
    }
}
