using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Services.Assets;
using DotNetNuke.Services.FileSystem;

namespace NorteNor.FormBuilder.Components
{
    /// <summary>
    /// File lookups in the portal's folders for the media screens.
    /// </summary>
    public static class DnnFileUtil
    {
        /// <summary>
        /// Extensions (lowercase, no dot) of a file type: "image", "video", "audio" or "document".
        /// Any other type ("file") gives an empty list, which filters nothing.
        /// </summary>
        public static List<string> GetFileExtensions(string fileType)
        {
            switch ((fileType ?? "").Trim().ToLowerInvariant())
            {
                case "image":
                    return new List<string> { "jpg", "jpeg", "png", "gif", "bmp", "webp", "svg", "ico" };
                case "video":
                    return new List<string> { "mp4", "webm", "ogv", "avi", "mov", "wmv", "flv", "mkv" };
                case "audio":
                    return new List<string> { "mp3", "wav", "ogg", "m4a", "aac", "flac", "wma" };
                case "document":
                    return new List<string> { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "csv", "zip", "rar", "7z" };
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// One page of the folder's files whose name contains searchTerm (any case) and whose
        /// extension is in fileExtensions (an empty list allows all), in the given sort order.
        /// </summary>
        public static ContentPage SearchFolderContent(int folderId, string searchTerm, List<string> fileExtensions, int startIndex, int numItems, string sortExpression, SubfolderFilter subfolderFilter)
        {
            var all = AssetManager.Instance.GetFolderContent(folderId, 0, int.MaxValue, sortExpression, subfolderFilter);
            var files = all.Items.OfType<IFileInfo>()
                .Where(x => string.IsNullOrWhiteSpace(searchTerm) || (x.FileName ?? "").IndexOf(searchTerm.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(x => fileExtensions == null || fileExtensions.Count == 0 || fileExtensions.Contains((x.Extension ?? "").TrimStart('.').ToLowerInvariant()))
                .ToList();
            return new ContentPage
            {
                Items = files.Skip(Math.Max(0, startIndex)).Take(numItems).Cast<object>().ToList(),
                TotalCount = files.Count
            };
        }
    }
}
