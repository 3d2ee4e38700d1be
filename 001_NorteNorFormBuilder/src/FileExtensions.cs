/*
 * Small System.IO helpers: a path string to a FileInfo, and whole-file UTF-8 reads and writes
 * through it.
 */
using System.IO;
using System.Text;

namespace NorteNor.FormBuilder
{
    public static class FileExtensions
    {
        public static FileInfo GetFileInfo(this string path)
        {
            return new FileInfo(path);
        }

        public static string ReadAllText(this FileInfo file)
        {
            return File.ReadAllText(file.FullName, Encoding.UTF8);
        }

        /// <summary>
        /// Writes the text as UTF-8, creating the folder when it is missing.
        /// </summary>
        public static void WriteAllText(this FileInfo file, string text)
        {
            if (!file.Directory.Exists)
            {
                // DirectoryInfo.Create also makes any missing parent folders; File.WriteAllText
                // then replaces an existing file's contents.
                file.Directory.Create();
            }
            File.WriteAllText(file.FullName, text, Encoding.UTF8);
        }
    }
}
