/*
 * Serves the module's media folder over Web API for listing with search and paging, deletion, and
 * upload. GetList pages through ModuleFolder's content, subfolders included, and maps each
 * IFileInfo to an anonymous view object through GetItemViewModel. Delete and Deletes act only on
 * files that IsModuleFile places under ModuleFolder in the same portal. Upload stores the first
 * posted file there once CheckValidFileName accepts its name. ModuleSettings caches the active
 * module's settings table.
 */
using NorteNor.FormBuilder.Components;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Host;
using DotNetNuke.Services.Assets;
using DotNetNuke.Services.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Http;
using NorteNor.FormBuilder.Api;
using DotNetNuke.ComponentModel;

namespace NorteNor.FormBuilder.Api
{
    /// <summary>
    /// File media management
    /// </summary>
    [ApiAuthorize()]
    public class FileController : ApiControllerBase
    {
        System.Collections.Hashtable _ModuleSettings;
        public System.Collections.Hashtable ModuleSettings
        {
            get
            {
                // The table is re-read whenever the cache is null or empty, so an empty table is
                // fetched again on each access.
                if (_ModuleSettings == null || _ModuleSettings.Count <= 0)
                {
                    _ModuleSettings = ActiveModule.ModuleSettings;
                }
                return _ModuleSettings;
            }
        }
        public FileController()
        {
        }
        /// <summary>
        /// Expects an IFileInfo. Dates use the culture's short general "g" format, and Size goes
        /// through FileSizeFormatProvider with the "fs" format.
        /// </summary>
        private object GetItemViewModel(object item)
        {
            IFileInfo fileInfo = item as IFileInfo;
            return new
            {
                Id = fileInfo.FileId,
                Name = fileInfo.FileName,
                LastModifyDate = fileInfo.LastModifiedOnDate.ToString("g"),
                PortalId = fileInfo.PortalId,
                Url = fileInfo.RelativePath,
                Extension = fileInfo.Extension,
                Width = fileInfo.Width,
                ContentType = fileInfo.ContentType,
                CreatedOnDate = fileInfo.CreatedOnDate.ToString("g"),
                Size = string.Format(new FileSizeFormatProvider(), "{0:fs}", fileInfo.Size)
            };
        }
        [System.Web.Http.HttpGet()]
        public RESTfulResult GetList(string searchTerm = "", string FileType = "", int PageIndex = 1, int PageSize = 10)
        {
            // Turns the 1-based PageIndex into a skip offset: PageIndex 3 with PageSize 10 gives
            // 30 - 10 = 20.
            int PageStart = PageIndex * PageSize - PageSize;
            ContentPage fileContentPage = new ContentPage();
            // A search term or a file type switches to the DnnFileUtil search; otherwise the plain
            // folder listing is used. Both sort by newest modification first and include
            // subfolders.
            if (!StringExtensions.IsNullOrWhiteSpace(searchTerm) || !StringExtensions.IsNullOrWhiteSpace(FileType))
            {
                List<string> _fileExtensions = new List<string>();
                if (!StringExtensions.IsNullOrWhiteSpace(FileType))
                {
                    // FileType becomes a list of extensions; with no FileType the list stays
                    // empty, and only the search term filters.
                    _fileExtensions = DnnFileUtil.GetFileExtensions(FileType);
                }
                fileContentPage = DnnFileUtil.SearchFolderContent(ModuleFolder.FolderID, searchTerm, _fileExtensions, PageStart, PageSize, "LastModifiedOnDate DESC", SubfolderFilter.IncludeSubfoldersFolderStructure);
            }
            else
            {
                fileContentPage = AssetManager.Instance.GetFolderContent(ModuleFolder.FolderID, PageStart, PageSize, "LastModifiedOnDate DESC", SubfolderFilter.IncludeSubfoldersFolderStructure);
            }
            // The top-level count is the number of items on this page, while data.count is the
            // total. pagecount rounds up, so 25 files at PageSize 10 give 25 / 10 + 1 = 3, and
            // page is fixed at 0.
            return new RESTfulResult()
            {
                count = fileContentPage.Items.Count,
                data = new
                {
                    page = 0,
                    PageIndex,
                    PageSize,
                    count = fileContentPage.TotalCount,
                    pagecount = (fileContentPage.TotalCount % PageSize) > 0 ? (fileContentPage.TotalCount / PageSize + 1) : (fileContentPage.TotalCount / PageSize),
                    data = fileContentPage.Items.Select(GetItemViewModel).ToList()
                },
                msg = Lang("Data get succeeded!")
            };
        }

        /// <summary>
        /// Delete by FileId
        /// </summary>
        [System.Web.Http.HttpDelete()]
        public RESTfulResult Delete(int FileId)
        {
            // A file that is missing, in another portal, or outside the module folder gets an
            // error and is not deleted.
            if (!IsModuleFile(FileId))
            {
                return Error(Lang("File delete failed!"));
            }
            return new RESTfulResult
            {
                msg = Lang("File deleted successfully"),
                data = AssetManager.Instance.DeleteFile(FileId)
            };
        }
        /// <summary>
        /// Delete by FileIds
        /// </summary>
        public RESTfulResult Deletes(string FileIds)
        {
            // Ids that fail IsModuleFile are skipped without an error, and the response echoes the
            // raw FileIds string rather than the ids actually deleted.
            var DeleteFileIds = FileIds.SplitToInts();
            foreach (int id in DeleteFileIds)
            {
                if (IsModuleFile(id))
                {
                    AssetManager.Instance.DeleteFile(id);
                }
            }
            return new RESTfulResult
            {
                msg = Lang("Successfully deleted files in batch!"),
                data = FileIds
            };
        }
        /// <summary>
        /// Upload Files.
        /// </summary>
        [System.Web.Http.HttpPost()]
        public RESTfulResult Upload()
        {
            var postedFiles = System.Web.HttpContext.Current.Request.Files;
            if (postedFiles != null && postedFiles.Count > 0)
            {
                // Only the first posted file is stored; any other files in the request are
                // ignored.
                var postedFile = postedFiles[0];
                if (CheckValidFileName(postedFile.FileName))
                {
                    IFileInfo fileItem = DotNetNuke.ComponentModel.ComponentBase<IFileManager, FileManager>.Instance.AddFile(ModuleFolder, postedFile.FileName, postedFile.InputStream);
                    // The returned Url prefixes the file's RelativePath with the portal
                    // HomeDirectory.
                    return Success("[ " + postedFile.FileName + " ]" + Lang("File uploaded successfully!"), new
                    {
                        Url = PortalSettings.HomeDirectory + fileItem.RelativePath
                    });
                }
                else
                {
                    return Error(Lang("Uploading files is not allowed!"));
                }
            }
            else
            {
                return Error(Lang("File upload failed!"));
            }
        }
        /// <summary>
        /// Upload file for UEditor.
        /// </summary>
        [System.Web.Http.HttpPost()]
        public RESTfulResult UploadByEdit()
        {
            // Same handling as Upload, reached under a separate action name.
            return Upload();
        }
        private bool IsModuleFile(int fileId)
        {
            IFileInfo fileInfo = DotNetNuke.ComponentModel.ComponentBase<IFileManager, FileManager>.Instance.GetFile(fileId);
            // A file counts when it exists, shares the module folder's portal, and has a folder
            // path that starts with the module folder path. The comparison ignores case, so
            // subfolders are included.
            return fileInfo != null
                && fileInfo.PortalId == ModuleFolder.PortalID
                && (fileInfo.Folder ?? string.Empty).StartsWith(ModuleFolder.FolderPath ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Check Files Allow extensions
        /// </summary>
        public bool CheckValidFileName(string fileName)
        {
            string fileExtension = System.IO.Path.GetExtension(fileName);
            // All three tests must pass: the extension is non-empty, it is in the host whitelist,
            // and the name does not match Globals.FileExtensionRegex. The name "notes", which has
            // no extension, fails the first test.
            return !(string.IsNullOrEmpty(fileExtension))
                && Host.AllowedExtensionWhitelist.IsAllowedExtension(fileExtension)
                && !Globals.FileExtensionRegex.IsMatch(fileName);
        }
    }
}
