/*
 * Reads and writes the list of AuthorizationEntity records kept in a single file per module under
 * the module's folder. The file holds the list's XML, encrypted by CryptionHelper into Base64
 * text. StoreReader undoes those steps, and StoreWriter overwrites the file with them. Both
 * methods find the file through StorePath, so the module name given to the constructor picks which
 * file is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorteNor.Modules.LicenseMVC
{
    public class AuthorizationStore
    {
        /// <summary>
        /// ModuleName picks the file name, and PortalSettings supplies the server path mapping and
        /// the module folder.
        /// </summary>
        string  ModuleName;     AuthorizationBase   PortalSettings;

        public AuthorizationStore(AuthorizationBase _PortalSettings)
        {
            PortalSettings = _PortalSettings;   ModuleName = _PortalSettings.BaseModuleName;
        }
        public AuthorizationStore(AuthorizationBase _PortalSettings, string _ModuleName)
        {
            PortalSettings = _PortalSettings;   ModuleName = _ModuleName;
        }


        /// <summary>
        /// One XML helper serves both reading and writing on this instance.
        /// </summary>
        XmlFormat xf = new XmlFormat();
        public List<AuthorizationEntity> StoreReader()
        {
            List<AuthorizationEntity> list = new List<AuthorizationEntity>();
            string path = StorePath();

            if (File.Exists(path))
            {
                using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
                {
                    string result = sr.ReadToEnd();
                    if (!string.IsNullOrEmpty(result))
                    {
                        // A file that fails to decrypt gives an empty string, which leaves the
                        // empty list in place.
                        string con = CryptionHelper.DecryptString(result);

                        if (!string.IsNullOrEmpty(con))
                        {
                            // With no resolver, the document loads no external DTDs or entities
                            // named in the XML.
                            xf.XmlDoc.XmlResolver = null;
                            xf.XmlDoc.LoadXml(con);
                            List<AuthorizationEntity> returnList = xf.ToList<AuthorizationEntity>();

                            // An XML list with no entries also gives the empty list.
                            if (returnList != null && returnList.Count > 0)
                            {
                                list = returnList;
                            }
                            else { }
                        }
                        else { }
                    }
                    else { }

                    sr.Close(); sr.Dispose();
                }
            }
            return list;
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="list"></param>
        public void StoreWriter(List<AuthorizationEntity> list)
        {
            string path = StorePath();
            // Opening with append false empties the file at once, so if serialization or
            // encryption gives an empty string, the file is left empty and StoreReader reads it as
            // no records.
            using (StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8))
            {
                string con = xf.ToXml<AuthorizationEntity>(list);
                if (!string.IsNullOrEmpty(con))
                {
                    con = CryptionHelper.EncryptString(con);

                    if (!string.IsNullOrEmpty(con))
                    {
                        lock (this)
                        {
                            sw.Write(con);
                            sw.Flush();
                        }
                    }
                }
                sw.Close(); sw.Dispose();
            }
        }


        private string StoreName()
        {
            // Example: module name "FormBuilder" gives "formbuilder.v3.license".
            return string.Format("{0}.v3.license", ModuleName).ToLower();
        }

        private string StorePath()
        {
            // The file name is appended directly onto ModulePath, with no separator added in
            // between.
            return PortalSettings.Server.MapPath(string.Format("{0}{1}", PortalSettings.ModulePath, StoreName()));
        }
    }
}
