/*
 * Reads the plate_material and weld_type JSON properties as strings, each passed through
 * ValueExtractorConverter instead of being deserialized directly.
 */
using Newtonsoft.Json;
using WELROVO.BIM.Core.Utility;


namespace WELROVO.BIM.Core.Schema
{
    public class AdditionalParameters
    {
        [JsonProperty("plate_material"), JsonConverter(typeof(ValueExtractorConverter<string>))]
        public string PlateMaterial { get; set; }

        [JsonProperty("weld_type"), JsonConverter(typeof(ValueExtractorConverter<string>))]
        public string WeldType { get; set; }
    }
}
