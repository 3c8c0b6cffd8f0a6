/*
 * Root of the update manifest JSON: a version label, the base URL used for files without their own
 * download URL, and the file list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelmeNex.Models
{
    public class UpdateManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; }

        [JsonPropertyName("files")]
        public List<GameFileInfo> Files { get; set; } = new List<GameFileInfo>();

        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; }
    }
}
