using System.Diagnostics;

namespace Utils
{
    /// <summary>An item of a combo box: an id, the text shown and a value.</summary>
    public class KeyItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }

        public KeyItem(int id, string name) : this(id, name, null) { }
        public KeyItem(int id, string name, object value) { Id = id; Name = name; Value = value; }

        public override string ToString() { return Name; }
    }

    public static class Identifier
    {
        /// <summary>Opens the page in the user's browser.</summary>
        public static void OpenWebPage(string url)
        {
            bool unix = System.Environment.OSVersion.Platform == System.PlatformID.Unix;
            Process.Start(unix ? "xdg-open" : url, unix ? url : "");
        }
    }
}
