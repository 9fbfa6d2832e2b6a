/*
 * Carries an intent string and a numeric password for a device lock change, read from JSON.
 */
using Newtonsoft.Json;

namespace RalviVan.Wrapper.JsonClassSupport
{
    public class UpdateDeviceLock
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string intent { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int password { get; set; }
    }
}
