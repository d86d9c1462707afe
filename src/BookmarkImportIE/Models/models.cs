/*
 * Plain data classes that Json.NET maps to and from the browser's Bookmarks JSON. Bookmarks holds
 * a version and three root folders, and each datameta node is either a folder with children or a
 * url entry.
 */
using System.Collections.Generic;
namespace BookmarkImport.Models
{
    public class Bookmarks
    {
        public bookmark roots { get; set; }
        public int version { get; set; }
    }
    public class bookmark
    {
        public datameta bookmark_bar { get; set; }
        public datameta other { get; set; }
        public datameta synced { get; set; }
    }
    public class datameta
    {
        public List<datameta> children { get; set; }
        public string date_added { get; set; }
        public string date_modified { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public bool show_icon { get; set; }
        public string source { get; set; }
        public string type { get; set; }
        public string url { get; set; }
    }
}
