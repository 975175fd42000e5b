/*
 * Builds CSV text from a header and rows, and writes it to a file in a folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common
{
    public static class CsvExport
    {
        public static string Generate(List<List<string>> rows, string separator, string[] header)
        {
            // The header comes first, and every line ends in CRLF, the last one too. A cell
            // holding the separator, a quote or a newline is wrapped in quotes with its inner
            // quotes doubled, so a"b becomes "a""b". Null cells come out empty.
            return string.Join("\r\n", new[] { header.ToList() }.Concat(rows).Select(r => string.Join(separator, r.Select(c =>
                c != null && (c.Contains(separator) || c.Contains("\"") || c.Contains("\n")) ? "\"" + c.Replace("\"", "\"\"") + "\"" : c)))) + "\r\n";
        }

        /// <summary>Writes folder/name.csv (appended to when append is set).</summary>
        public static void Save(string name, string text, bool append, string folder)
        {
            // Backslashes become the platform separator, and the folder is created when it is
            // missing.
            folder = folder.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name + ".csv");
            if (append) File.AppendAllText(path, text); else File.WriteAllText(path, text);
        }
    }
}
