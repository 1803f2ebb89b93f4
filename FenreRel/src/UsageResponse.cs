/*
 * If the JSON has no "usage" property, Usage stays null.
 */
using System.Text.Json.Serialization;

namespace FenreRel
{
    public class UsageResponse
    {
        [JsonPropertyName("usage")]
        public UsageData? Usage { get; set; }
    }
}
