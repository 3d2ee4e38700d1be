// Stand-in for DotNetNuke: the asset manager (DotNetNuke.Services.Assets), only the members the module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.ComponentModel;
using DotNetNuke.Data;
using DotNetNuke.Services.FileSystem;

namespace DotNetNuke.Services.Assets
{
    public enum SubfolderFilter
    {
        ExcludeSubfolders,
        IncludeSubfoldersFolderStructure
    }

    public class ContentPage
    {
        /// <summary>
        /// The page's files (IFileInfo).
        /// </summary>
        public IList<object> Items { get; set; } = new List<object>();
        public int TotalCount { get; set; }
    }

    public interface IAssetManager
    {
        ContentPage GetFolderContent(int folderId, int startIndex, int numItems, string sortExpression, SubfolderFilter subfolderFilter);
        bool DeleteFile(int fileId);
    }

    public class AssetManager : ComponentBase<IAssetManager, AssetManager>, IAssetManager
    {
        /// <summary>
        /// The folder's files (and, unless ExcludeSubfolders, those of its subfolders), sorted by sortExpression
        /// ("Property [ASC|DESC]", a file property), numItems of them from startIndex; no folder entries.
        /// </summary>
        public ContentPage GetFolderContent(int folderId, int startIndex, int numItems, string sortExpression, SubfolderFilter subfolderFilter)
        {
            FolderItem folder = DataContext.Instance().GetRepository<FolderItem>().GetById(folderId);
            IEnumerable<FileItem> files = DataContext.Instance().GetRepository<FileItem>().Find("WHERE PortalId = @0", folder.PortalID)
                .Where(f => subfolderFilter == SubfolderFilter.ExcludeSubfolders ? f.FolderId == folderId : (f.Folder ?? string.Empty).StartsWith(folder.FolderPath, StringComparison.OrdinalIgnoreCase));
            string[] sort = (sortExpression ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var property = sort.Length > 0 ? typeof(IFileInfo).GetProperty(sort[0]) : null;
            if (property != null)
            {
                files = sort.Length > 1 && string.Equals(sort[1], "DESC", StringComparison.OrdinalIgnoreCase)
                    ? files.OrderByDescending(f => property.GetValue(f))
                    : files.OrderBy(f => property.GetValue(f));
            }
            var list = files.ToList();
            return new ContentPage
            {
                Items = list.Skip(Math.Max(startIndex, 0)).Take(numItems).Cast<object>().ToList(),
                TotalCount = list.Count
            };
        }

        /// <summary>
        /// Removes the file and its row; false when there is no such file.
        /// </summary>
        public bool DeleteFile(int fileId)
        {
            IFileInfo file = FileManager.Instance.GetFile(fileId);
            if (file == null)
            {
                return false;
            }
            FileManager.Delete(file);
            return true;
        }
    }
}
