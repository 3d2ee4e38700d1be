/*
 * Converts between streams, byte arrays and strings, writes form data into a stream as UTF-8 query
 * text, and saves bytes to a file. UTF-8 is used wherever no encoding is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorteNor.FormBuilder
{
    public static class StreamExtensions
    {
        public static string ReadToEnd(this Stream stream, Encoding encoding = null)
        {
            // Reads from the current position and strips every NUL character from the text.
            return new StreamReader(stream, encoding ?? Encoding.UTF8).ReadToEnd().Replace("\0", "");
        }
        public static Stream FillFormDataStream(this Stream stream, Dictionary<string, string> formData)
        {
            // Writes at the current position, then rewinds so the caller reads from the start.
            byte[] data = formData.IsEmpty() ? new byte[0] : Encoding.UTF8.GetBytes(formData.ToQueryString());
            stream.Write(data, 0, data.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
        public static string ConvertToString(this byte[] bytes, Encoding encoding = null)
        {
            return (encoding ?? Encoding.UTF8).GetString(bytes);
        }
        public static byte[] ToBytes(this Stream stream)
        {
            var buffer = new byte[stream.Length];
            // Reads from the start until the buffer is full: one Read may return fewer bytes.
            int offset = 0, read;
            stream.Seek(0, SeekOrigin.Begin);
            while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0)
            {
                offset += read;
            }
            // Rewinds again so the stream can be read from the start after the copy.
            stream.Seek(0, SeekOrigin.Begin);
            return buffer;
        }

        public static Stream ToStream(this byte[] bytes)
        {
            return new MemoryStream(bytes);
        }

        #region WriteToFile
        public static void WriteToFile(this Stream memoryStream, string fileName)
        {
            memoryStream.Seek(0, SeekOrigin.Begin);
            // The cast requires a MemoryStream. ToArray returns all its bytes whatever the
            // position.
            WriteToFile((memoryStream as MemoryStream).ToArray(), fileName);
        }

        public static void WriteToFile(this byte[] content, string fileName)
        {
            // FileMode.Create overwrites an existing file or creates a new one.
            using (var fileStream = new FileStream(fileName, System.IO.FileMode.Create))
            {
                fileStream.Write(content, 0, content.Length);
            }
        }
        #endregion
    }
}
