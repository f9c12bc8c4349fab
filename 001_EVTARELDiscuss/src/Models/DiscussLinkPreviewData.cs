/*
 * A plain data holder for one link preview, with no behaviour of its own. System.Text.Json maps
 * each property to the snake_case key named in its JsonPropertyName attribute. The initializers
 * give the defaults that remain when a key is absent from the JSON: empty strings, an empty chip
 * list, false and zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EVTAREL.Discuss.Models
{
    public sealed class DiscussLinkPreviewData
    {
        [JsonPropertyName("has_preview")]
        public bool HasPreview { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("normalized_url")]
        public string NormalizedUrl { get; set; } = string.Empty;

        [JsonPropertyName("canonical_url")]
        public string CanonicalUrl { get; set; } = string.Empty;

        /// <summary>
        /// Kind falls back to "web" and Accent to "blue", not to empty, when the payload leaves
        /// them out.
        /// </summary>
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "web";

        [JsonPropertyName("site_name")]
        public string SiteName { get; set; } = string.Empty;

        [JsonPropertyName("badge")]
        public string Badge { get; set; } = string.Empty;

        [JsonPropertyName("accent")]
        public string Accent { get; set; } = "blue";

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        [JsonPropertyName("image_url")]
        public string ImageUrl { get; set; } = string.Empty;

        [JsonPropertyName("updated_at_ms")]
        public long UpdatedAtMs { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so code that reads it can enumerate it without
        /// a null check unless the JSON explicitly carries null.
        /// </summary>
        [JsonPropertyName("meta_chips")]
        public List<string> MetaChips { get; set; } = new();
    }
}
