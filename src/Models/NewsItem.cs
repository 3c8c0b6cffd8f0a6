/*
 * Holds one news entry for display, filled either from an RSS item or from the built-in fallback
 * entry.
 */
using System;

namespace SelmeNex.Models
{
    public class NewsItem
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string Link { get; set; }
        public DateTime Date { get; set; }
    }
}
