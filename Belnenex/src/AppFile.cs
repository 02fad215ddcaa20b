/*
 * AppFile forwards File-style text calls to EncryptedFile, so callers read encrypted and plaintext
 * files the same way. Line reads decode the whole file and split it with StringReader, and line
 * writes join the lines and write once. An append to a non-.log file reads the whole file, adds
 * the new text, and rewrites the file through EncryptedFile. The two directory methods convert
 * every .txt and .json file in place and return how many they handled.
 */
using System.Text;

namespace Belnenex
{

    /// <summary>
    /// Mirrors System.IO.File API but uses encrypted/plaintext double-wrapping:
    /// - Writes: Plaintext (optional) or DPAPI-encrypted based on setting
    /// - Reads: Transparently handles both plaintext and encrypted files
    /// </summary>
    internal static class AppFile
    {
        /// <summary>
        /// With no encoding given, EncryptedFile.ReadString falls back to UTF-8.
        /// </summary>
        public static string ReadAllText(string path)
        {
            return EncryptedFile.ReadAllText(path);
        }

        public static string ReadAllText(string path, Encoding encoding)
        {
            return EncryptedFile.ReadAllText(path, encoding: encoding);
        }

        public static string[] ReadAllLines(string path)
        {
            return ReadAllLines(path, Encoding.UTF8);
        }

        public static string[] ReadAllLines(string path, Encoding encoding)
        {
            // ReadLine splits on \r\n, \n or \r, and a trailing newline adds no empty last entry:
            // "a\r\nb\n" gives ["a", "b"], and empty text gives an empty array.
            string text = EncryptedFile.ReadAllText(path, encoding: encoding);
            var lines = new List<string>();

            using (var reader = new StringReader(text))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }

            return lines.ToArray();
        }

        public static void WriteAllText(string path, string contents)
        {
            // A null value is written as an empty string, so the file always ends up existing.
            EncryptedFile.WriteAllText(path, contents ?? string.Empty);
        }

        public static void WriteAllText(string path, string contents, Encoding encoding)
        {
            EncryptedFile.WriteAllText(path, contents ?? string.Empty, encoding: encoding);
        }

        public static void WriteAllLines(string path, IEnumerable<string> lines)
        {
            WriteAllLines(path, lines, Encoding.UTF8);
        }

        public static void WriteAllLines(string path, IEnumerable<string> lines, Encoding encoding)
        {
            if (lines == null) throw new ArgumentNullException(nameof(lines));

            // No trailing newline is added, so on Windows ["a","b"] becomes "a\r\nb", and
            // ReadAllLines turns it back into the same two lines; an empty sequence writes empty
            // text.
            string result = string.Join(Environment.NewLine, lines);
            EncryptedFile.WriteAllText(path, result, encoding: encoding);
        }

        public static void AppendAllText(string path, string text)
        {
            AppendAllText(path, text, Encoding.UTF8);
        }

        public static void AppendAllText(string path, string text, Encoding encoding)
        {
            // Null is appended as nothing, but a non-log file is still rewritten below.
            string contents = text ?? string.Empty;

            // Log files are excluded from encryption to preserve log structure/parsing
            if (System.IO.Path.GetExtension(path).Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                // GetDirectoryName gives an empty string for a bare file name, so "." stands in to
                // keep CreateDirectory from throwing.
                string? logDir = System.IO.Path.GetDirectoryName(path);
                Directory.CreateDirectory(string.IsNullOrEmpty(logDir) ? "." : logDir);
                // Log text is appended as plain bytes, so an existing log is never read or
                // rewritten here.
                System.IO.File.AppendAllText(path, contents, encoding);
                return;
            }

            // Read current contents (auto-handles encrypted/plaintext)
            string existing = File.Exists(path)
                ? EncryptedFile.ReadAllText(path, encoding: encoding)
                : string.Empty;

            // Write back using EncryptedFile (handles encryption based on setting)
            EncryptedFile.WriteAllText(path, existing + contents, encoding: encoding);
        }

        /// <summary>
        /// Bulk-encrypt all .txt and .json files under a directory.
        /// </summary>
        public static int EncryptDirectoryTextAndJson(string directoryPath, bool recurse = true)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
                throw new ArgumentException("Directory path is required.", nameof(directoryPath));
            if (!Directory.Exists(directoryPath))
                throw new DirectoryNotFoundException("Directory not found: " + directoryPath);

            // With recurse set to false, only files directly inside directoryPath are visited.
            var opt = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            int count = 0;

            foreach (var file in Directory.EnumerateFiles(directoryPath, "*.*", opt))
            {
                // The extension test ignores case, so "A.JSON" counts. The ".tmp" and ".bak" side
                // files made during replacement end in those extensions, so this test never picks
                // them up.
                var ext = Path.GetExtension(file);
                if (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // EncryptFileInPlace reads through ReadBytes, which decrypts a file that is
                    // already in NL01 form before encrypting it again. Every matching file is
                    // therefore counted. An exception from any file stops the walk and the count
                    // is never returned.
                    EncryptedFile.EncryptFileInPlace(file);
                    count++;
                }
            }
            return count;
        }

        public static int DecryptDirectoryTextAndJson(string directoryPath, bool recurse = true)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
                throw new ArgumentException("Directory path is required.", nameof(directoryPath));
            if (!Directory.Exists(directoryPath))
                throw new DirectoryNotFoundException("Directory not found: " + directoryPath);

var opt = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
int count = 0;

foreach (var file in Directory.EnumerateFiles(directoryPath, "*.*", opt))
{
    var ext = Path.GetExtension(file);
    if (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) ||
        ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
    {
        // This will do the IsEncryptedFile check internally and only count successes
        if (EncryptedFile.DecryptFileInPlace(file))
        {
            count++;
        }
    }
}
// Counts only the files that DecryptFileInPlace reported as decrypted.
return count;
        }
    }
}
