// Stand-in for DotNetNuke: resource strings (DotNetNuke.Services.Localization), only the members the module calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Portals;

namespace DotNetNuke.Services.Localization
{
    /// <summary>
    /// Reads strings from .resx files. A resource file is an app-relative ("~/...") or physical path, with or
    /// without ".resx"; for a culture other than en-US its "X.{culture}.resx" sibling is read first.
    /// </summary>
    public class Localization
    {
        private static readonly Dictionary<string, KeyValuePair<DateTime, Dictionary<string, string>>> Files = new Dictionary<string, KeyValuePair<DateTime, Dictionary<string, string>>>();

        public const string LocalResourceDirectory = "App_LocalResources";
        public const string SharedResourceFile = "~/App_GlobalResources/SharedResources.resx";
        public const string GlobalResourceFile = "~/App_GlobalResources/GlobalResources.resx";
        public const string ExceptionsResourceFile = "~/App_GlobalResources/Exceptions.resx";

        /// <summary>
        /// The string for key, or null when no file has it.
        /// </summary>
        public static string GetString(string key, string resourceFile)
        {
            // Only the culture's "X.{culture}.resx" sibling and then the file itself are read.
            // DotNetNuke also looks at the host's and the portal's customised copies of the file,
            // so any customised text it would show is not seen here.
            string culture = Thread.CurrentThread.CurrentUICulture.Name;
            string value = null;
            if (culture != string.Empty && culture != "en-US")
            {
                value = Read(FilePath(resourceFile, culture), key);
            }
            return value ?? Read(FilePath(resourceFile, null), key);
        }

        /// <summary>
        /// The physical .resx path for a resource file and culture (null or en-US: the file itself).
        /// </summary>
        internal static string FilePath(string resourceFile, string culture)
        {
            string path = AppPath.Map(resourceFile);
            if (path.EndsWith(".resx", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(0, path.Length - 5);
            }
            return string.IsNullOrEmpty(culture) || culture == "en-US" ? path + ".resx" : path + "." + culture + ".resx";
        }

        internal static void Forget(string path)
        {
            lock (Files)
            {
                Files.Remove(path);
            }
        }

        private static string Read(string path, string key)
        {
            string value;
            return Strings(path).TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// The file's strings, read again when the file changed.
        /// </summary>
        private static Dictionary<string, string> Strings(string path)
        {
            DateTime written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            lock (Files)
            {
                KeyValuePair<DateTime, Dictionary<string, string>> entry;
                if (Files.TryGetValue(path, out entry) && entry.Key == written)
                {
                    return entry.Value;
                }
                var strings = new Dictionary<string, string>();
                if (written != DateTime.MinValue)
                {
                    var document = new XmlDocument();
                    document.Load(path);
                    foreach (XmlElement data in document.SelectNodes("/root/data"))
                    {
                        strings[data.GetAttribute("name")] = data.SelectSingleNode("value")?.InnerText ?? string.Empty;
                    }
                }
                Files[path] = new KeyValuePair<DateTime, Dictionary<string, string>>(written, strings);
                return strings;
            }
        }
    }

    public class LocalizationProvider
    {
        private static readonly object FileLock = new object();

        /// <summary>
        /// Only None exists here; the DotNetNuke enum also has Portal and Host, for customised
        /// copies of a resource file.
        /// </summary>
        public enum CustomizedLocale
        {
            None
        }

        public static LocalizationProvider Instance { get; } = new LocalizationProvider();

        /// <summary>
        /// Sets key to value in the language's .resx (the portal's default language: the file itself), creating the
        /// file when createFile and the entry when createKey. False when the file or key is missing and may not be
        /// created.
        /// </summary>
        public bool SaveString(string key, string value, string resourceFileRoot, string language, PortalSettings portalSettings, CustomizedLocale resourceType, bool createFile, bool createKey)
        {
            // resourceType is never read, so every save goes into the shared language file. In
            // DotNetNuke, Portal or Host writes the string into a customised copy for the portal
            // or the host instead.
            string culture = language == portalSettings?.DefaultLanguage ? null : language;
            string path = Localization.FilePath(resourceFileRoot, culture);
            lock (FileLock)
            {
                var document = new XmlDocument();
                if (File.Exists(path))
                {
                    document.Load(path);
                }
                else if (createFile)
                {
                    document.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><root>"
                        + "<resheader name=\"resmimetype\"><value>text/microsoft-resx</value></resheader>"
                        + "<resheader name=\"version\"><value>2.0</value></resheader>"
                        + "<resheader name=\"reader\"><value>System.Resources.ResXResourceReader, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>"
                        + "<resheader name=\"writer\"><value>System.Resources.ResXResourceWriter, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089</value></resheader>"
                        + "</root>");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                else
                {
                    return false;
                }
                XmlElement data = null;
                foreach (XmlElement element in document.SelectNodes("/root/data"))
                {
                    if (element.GetAttribute("name") == key)
                    {
                        data = element;
                    }
                }
                if (data == null)
                {
                    if (!createKey)
                    {
                        return false;
                    }
                    data = document.CreateElement("data");
                    data.SetAttribute("name", key);
                    XmlAttribute space = document.CreateAttribute("xml", "space", "http://www.w3.org/XML/1998/namespace");
                    space.Value = "preserve";
                    data.Attributes.Append(space);
                    data.AppendChild(document.CreateElement("value"));
                    document.DocumentElement.AppendChild(data);
                }
                data.SelectSingleNode("value").InnerText = value ?? string.Empty;
                document.Save(path);
                Localization.Forget(path);
            }
            return true;
        }
    }
}
