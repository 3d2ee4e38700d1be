// Stand-in for DotNetNuke: portal folders and files (DotNetNuke.Services.FileSystem), only the members the module calls.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using DotNetNuke.ComponentModel;
using DotNetNuke.ComponentModel.DataAnnotations;
using DotNetNuke.Data;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Services.FileSystem
{
    public interface IFolderInfo
    {
        int FolderID { get; }
        int PortalID { get; }
        /// <summary>
        /// Relative to the portal's home directory, with "/" and a trailing "/", e.g. "NorteNor.FormBuilder/Uploads/".
        /// </summary>
        string FolderPath { get; }
        string PhysicalPath { get; }
    }

    public interface IFileInfo
    {
        int FileId { get; }
        int PortalId { get; }
        int FolderId { get; }
        /// <summary>
        /// The folder's FolderPath.
        /// </summary>
        string Folder { get; }
        string FileName { get; }
        /// <summary>
        /// Without the dot, e.g. "png".
        /// </summary>
        string Extension { get; }
        int Size { get; }
        int Width { get; }
        int Height { get; }
        string ContentType { get; }
        string SHA1Hash { get; }
        string Title { get; }
        string Description { get; }
        bool IsEnabled { get; }
        int CreatedByUserID { get; }
        DateTime CreatedOnDate { get; }
        DateTime LastModifiedOnDate { get; }
        /// <summary>
        /// Folder + FileName, relative to the portal's home directory.
        /// </summary>
        string RelativePath { get; }
        string PhysicalPath { get; }
    }

    public interface IFolderManager
    {
        IFolderInfo GetFolder(int portalId, string folderPath);
        IFolderInfo AddFolder(int portalId, string folderPath);
    }

    public interface IFileManager
    {
        IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent);
        IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent, bool overwrite);
        bool FileExists(IFolderInfo folder, string fileName);
        IFileInfo GetFile(int fileID);
        /// <summary>
        /// The file's address: "/Portals/0/" + folder + file name.
        /// </summary>
        string GetUrl(IFileInfo file);
    }

    /// <summary>
    /// Folders under the portal's home directory (PortalController.HomeDirectoryMapPath), one row each in the
    /// stand-in's Folders table.
    /// </summary>
    public class FolderManager : ComponentBase<IFolderManager, FolderManager>, IFolderManager
    {
        /// <summary>
        /// The folder, or null when it was never added.
        /// </summary>
        public IFolderInfo GetFolder(int portalId, string folderPath)
        {
            return DataContext.Instance().GetRepository<FolderItem>().Find("WHERE PortalID = @0 AND FolderPath = @1", portalId, Normalize(folderPath)).FirstOrDefault();
        }

        /// <summary>
        /// Creates the directory (with its parents) and the folder's row; an existing folder is returned as it is.
        /// </summary>
        public IFolderInfo AddFolder(int portalId, string folderPath)
        {
            IFolderInfo existing = GetFolder(portalId, folderPath);
            if (existing != null)
            {
                return existing;
            }
            var folder = new FolderItem { PortalID = portalId, FolderPath = Normalize(folderPath), CreatedOnDate = DateTime.UtcNow };
            Directory.CreateDirectory(folder.PhysicalPath);
            DataContext.Instance().GetRepository<FolderItem>().Insert(folder);
            return folder;
        }

        internal static string Normalize(string folderPath)
        {
            string path = (folderPath ?? string.Empty).Replace('\\', '/').Trim('/');
            return path.Length == 0 ? string.Empty : path + "/";
        }
    }

    /// <summary>
    /// Files in portal folders, each a real file plus a row in the stand-in's Files table.
    /// </summary>
    public class FileManager : ComponentBase<IFileManager, FileManager>, IFileManager
    {
        /// <summary>
        /// Adds the file, replacing one of the same name.
        /// </summary>
        public IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent)
        {
            return AddFile(folder, fileName, fileContent, true);
        }

        /// <summary>
        /// Writes the file into the folder and adds (or, with overwrite, updates) its row; throws when the file
        /// exists and overwrite is false.
        /// </summary>
        public IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent, bool overwrite)
        {
            var repository = DataContext.Instance().GetRepository<FileItem>();
            FileItem file = Find(folder, fileName);
            if (file != null && !overwrite)
            {
                throw new IOException("The file " + folder.FolderPath + fileName + " already exists.");
            }
            DateTime now = DateTime.UtcNow;
            if (file == null)
            {
                file = new FileItem { PortalId = folder.PortalID, FolderId = folder.FolderID, Folder = folder.FolderPath, FileName = fileName, IsEnabled = true, CreatedByUserID = UserController.GetCurrentUserInfo().UserID, CreatedOnDate = now };
            }
            Directory.CreateDirectory(folder.PhysicalPath);
            using (var output = File.Create(file.PhysicalPath))
            {
                fileContent.CopyTo(output);
            }
            byte[] content = File.ReadAllBytes(file.PhysicalPath);
            file.Extension = Path.GetExtension(fileName).TrimStart('.');
            file.Size = content.Length;
            file.ContentType = MimeMapping.GetMimeMapping(fileName);
            file.LastModifiedOnDate = now;
            using (SHA1 sha1 = SHA1.Create())
            {
                file.SHA1Hash = BitConverter.ToString(sha1.ComputeHash(content)).Replace("-", string.Empty).ToLowerInvariant();
            }
            if (file.ContentType.StartsWith("image/"))
            {
                try
                {
                    using (var stream = new MemoryStream(content))
                    using (Image image = Image.FromStream(stream))
                    {
                        file.Width = image.Width;
                        file.Height = image.Height;
                    }
                }
                catch (Exception)
                {
                    // Not a readable bitmap (e.g. SVG): no size.
                }
            }
            if (file.FileId > 0)
            {
                repository.Update(file);
            }
            else
            {
                repository.Insert(file);
            }
            return file;
        }

        public bool FileExists(IFolderInfo folder, string fileName)
        {
            return Find(folder, fileName) != null;
        }

        /// <summary>
        /// The file, or null.
        /// </summary>
        public IFileInfo GetFile(int fileID)
        {
            return DataContext.Instance().GetRepository<FileItem>().GetById(fileID);
        }

        public string GetUrl(IFileInfo file)
        {
            return "/Portals/" + file.PortalId + "/" + file.RelativePath;
        }

        /// <summary>
        /// Removes the file and its row.
        /// </summary>
        internal static void Delete(IFileInfo file)
        {
            File.Delete(file.PhysicalPath);
            DataContext.Instance().GetRepository<FileItem>().Delete((FileItem)file);
        }

        private static FileItem Find(IFolderInfo folder, string fileName)
        {
            return DataContext.Instance().GetRepository<FileItem>().Find("WHERE FolderId = @0 AND FileName = @1", folder.FolderID, fileName).FirstOrDefault();
        }
    }

    [TableName("Folders")]
    [PrimaryKey("FolderID", "FolderID")]
    internal class FolderItem : IFolderInfo
    {
        public int FolderID { get; set; }
        public int PortalID { get; set; }
        public string FolderPath { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public string PhysicalPath => Path.Combine(PortalController.HomeDirectoryMapPath, FolderPath);
    }

    [TableName("Files")]
    [PrimaryKey("FileId", "FileId")]
    internal class FileItem : IFileInfo
    {
        public int FileId { get; set; }
        public int PortalId { get; set; }
        public int FolderId { get; set; }
        public string Folder { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public int Size { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string ContentType { get; set; }
        public string SHA1Hash { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
        public int CreatedByUserID { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public string RelativePath => Folder + FileName;
        public string PhysicalPath => Path.Combine(PortalController.HomeDirectoryMapPath, RelativePath);
    }
}
