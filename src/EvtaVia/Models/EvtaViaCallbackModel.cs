/*
 * JSON shape of the callback body, mapped from snake_case names through the JsonProperty
 * attributes. The service reads status first and copies the other fields onto the stored link only
 * when status equals success.
 */
using Newtonsoft.Json;

namespace galnevex.API.EvtaVia.Models
{
    public class EvtaViaCallbackModel
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("presentation_id")]
        public string PresentationId { get; set; }

        [JsonProperty("presentation_url")]
        public string PresentationUrl { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("thumbnail")]
        public EvtaViaCallbackThumbnail ThumbNail { get; set; }
    }
    public class EvtaViaCallbackThumbnail
    {
        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
