/*
 * One game file listed in the update manifest, with its relative path, expected hash, size in
 * bytes and optional own download URL, bound to JSON keys.
 */
using System.Text.Json.Serialization;

namespace SelmeNex.Models
{
    public class GameFileInfo
    {
        [JsonPropertyName("path")]
        public string Path { get; set; }

        [JsonPropertyName("hash")]
        public string Hash { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; }
    }
}
