/*
 * Gives DNN navigation skin objects a license state for one module on the current portal, built
 * from a local encrypted store and an authorization server. Authorization lazily reads this
 * portal's stored entry through AuthorizationSkinStore and falls back to a ten-day Standard entry.
 * IsExpiration, IsTrial, ModuleEdition and ExpirationDays are all derived from it.
 * ViewManagerAuthentication also contacts the server: RemoteAuthentication fills the PostEntity
 * field, PostServer sends it, ContrastAuthorization merges the reply with the stored entry, and
 * the whole list is written back. BaseModuleName must be set first, because it names the store
 * file and the module in every entity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Web;

namespace NorteNor.Modules.LicenseMVC
{
    public class AuthorizationSkinBase : DotNetNuke.UI.Skins.NavObjectBase
    {
        /// <summary>
        /// PostServer serializes this field. It stays default-constructed until FullPostEntity()
        /// fills it, so RemoteAuthentication calls that first.
        /// </summary>
        private OauthPostEntity PostEntity = new OauthPostEntity();

        #region Url

        public string UrlString
        {
            get
            {
                // Fixed endpoint that PostServer sends its encrypted request to, the same for
                // every module and portal.
                return "http://www.authserver.example/DesktopModules/NorteNor_Authorized2/Resource_Xml_3.aspx";
            }
        }
        #endregion

        #region PermissionsController  

        /// <summary>
        /// Authorization,Authorization Entity
        /// </summary>
        AuthorizationEntity _Authorization = new AuthorizationEntity();
        /// <summary>
        /// Reloads through ReaderLicenseByXml only while the cache is null or has an empty
        /// PortalGUID. Every non-null result of that method carries this portal's GUID, so after
        /// one successful read the cached entity is reused for the life of this object.
        /// </summary>
        public AuthorizationEntity Authorization
        {
            get
            {
                if (_Authorization == null || string.IsNullOrEmpty(_Authorization.PortalGUID))
                {
                    _Authorization = ReaderLicenseByXml();
                }

                return _Authorization;
            }
        }
        /// <summary>
        /// 获取当前门户对象
        /// </summary>
        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DotNetNuke.Entities.Portals.PortalAliasInfo PortalAlias { get { return PortalSettings.PortalAlias; } }

        /// <summary>
        /// Authorization,Screen the sample, the factory model the object
        /// </summary>
        /// <returns></returns>
        private AuthorizationEntity CreateEnterprise()
        {
            // Builds an Enterprise entry for this portal that expires in a hundred years, with the
            // same identity fields as FullTrialEntity.
            var x = new AuthorizationEntity();
            x.ModuleName = BaseModuleName;
            x.DNNVersion = PortalProperty("Version");
            x.Domain = PortalAlias.HTTPAlias;
            x.HostGUID = HostGuid;
            x.PortalGUID = PortalGuid;
            x.ExpirationTime = DateTime.Now.AddYears(100);
            x.AuthorizedTime = DateTime.Now;
            x.VerificationTime = DateTime.Now;
            x.PortalName = PortalSettings.PortalName;
            x.Invoice = string.Empty;
            x.ModuleEdition = (int)VersionType.Enterprise;
            return x;
        }

        /// <summary>
        /// BaseModuleName
        /// </summary>
        string _BaseModuleName = string.Empty;
        /// <summary>
        /// Empty until a caller sets it. It feeds the store file name, the machine key and every
        /// built or posted entity's ModuleName. Left empty, the file becomes ".v3.license", and
        /// ReaderLicenseByXml turns down stored entries that have no module name.
        /// </summary>
        public string BaseModuleName { get { return _BaseModuleName; } set { _BaseModuleName = value; } }

        /// <summary>
        /// ControlPath
        /// </summary>
        public string ControlPath { get { return this.TemplateSourceDirectory + "/"; } }

        /// <summary>
        /// ModulePath
        /// </summary>
        public string ModulePath
        {
            // Same as ControlPath: the skin object's template folder with a trailing slash.
            // AuthorizationSkinStore appends the file name directly onto it.
            get { return ControlPath; }
        }

        /// <summary>
        /// 获取宿主站点设置GUID属性
        /// </summary>
        public string HostGuid { get { return Convert.ToString(GetHostSetting("GUID", "")).ToLower(); } }
        /// <summary>
        /// 获取当前门户的GUID属性
        /// </summary>
        public string PortalGuid { get { return PortalSettings.GUID.ToString("D").ToLower(); } }

        /// <summary>
        /// 获取宿主站点设置的某项属性
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetHostSetting(string key, string defaultValue = "")
        {
            // Reads a host-wide setting through DNN's HostController instance. HostGuid requests
            // "GUID" with an empty default and lower-cases it. PortalGuid is the portal GUID in
            // lower-case "D" form (36 characters with hyphens). Both therefore match the
            // lower-case values stored in entries.
            return DotNetNuke.ComponentModel.ComponentBase<DotNetNuke.Entities.Controllers.IHostController, DotNetNuke.Entities.Controllers.HostController>.Instance.GetString(key, defaultValue);
        }

        #region CheckAuthorization  

        /// <summary>
        /// ViewMachineKey
        /// </summary>
        /// <returns></returns>
        public string ViewMachineKey()
        {
            return ViewMachineKey(BaseModuleName);
        }

        /// <summary>
        /// ViewMachineKey
        /// </summary>
        /// <param name="ModuleName"></param>
        /// <returns></returns>
        public string ViewMachineKey(string ModuleName)
        {
            // Pipe-joins module name, host GUID and portal GUID before encrypting, for example
            // "Gallery|<host guid>|<portal guid>". Only the two GUIDs are lower-case.
            string Key = string.Format("{0}|{1}|{2}", ModuleName, HostGuid, PortalGuid);
            Key = CryptionHelper.EncryptString(Key);
            return Key;
        }

        /// <summary>
        /// Check if expired
        /// </summary>
        public bool IsExpiration
        {
            get
            {
                // True only when an entry exists and its expiry lies in the past. An expiry equal
                // to now still counts as valid.
                if (Authorization != null && Authorization.ExpirationTime < DateTime.Now)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// 是否为试用版
        /// </summary>
        public bool IsTrial
        {
            get
            {
                // Compares the stored int directly, so any other value, even one outside
                // VersionType, counts as not trial.
                return Authorization.ModuleEdition == (int)VersionType.Trial;
            }
        }

        /// <summary>
        /// ModuleEdition
        /// </summary>
        public VersionType ModuleEdition
        {
            get
            {
                // The cast does no range check, so an unknown stored number comes back as an
                // unnamed enum value.
                return (VersionType)Authorization.ModuleEdition;
            }
        }


        /// <summary>
        /// ExpirationDays
        /// </summary>
        public int ExpirationDays
        {
            get
            {
                // Duration drops the sign, so days remaining and days overdue look the same.
                // Example: an expiry 9 days 23 hours away gives 9, and one 3 days 5 hours past
                // gives 3. Use IsExpiration to tell them apart.
                TimeSpan ts1 = new TimeSpan(Authorization.ExpirationTime.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime.Now.Ticks);
                TimeSpan ts = ts1.Subtract(ts2);
                ts = ts.Duration();
                return ts.Days;
            }
        }

        /// <summary>
        /// Get Authorization From File
        /// </summary>
        /// <returns></returns>
        public AuthorizationEntity ReaderLicenseByXml()
        {
            // Starts from a ten-day Standard entry, so there is still a result if reading the
            // store throws.
            AuthorizationEntity returnEntity = FullTrial(VersionType.Standard);
            try
            {
                var store = new AuthorizationSkinStore(this, BaseModuleName);
                var list = store.StoreReader();
                // Matches on PortalGUID alone. The entry's HostGUID, Domain and expiry are not
                // checked here.
                returnEntity = FindByPortal(list);
                // No match, or a match without a module name, gives a fresh Standard fallback
                // rather than a Trial one.
                if (returnEntity == null || string.IsNullOrEmpty(returnEntity.ModuleName))
                {
                    returnEntity = FullTrial(VersionType.Standard);
                }
            }
            catch (Exception)
            { }

            // Exceptions from reading, decrypting or parsing are swallowed, and returnEntity keeps
            // its last assigned value.
            return returnEntity;
        }


        /// <summary>
        /// Check the authorization manager,To check from 1 file, 2, remote access  
        /// </summary>
        /// <returns></returns>
        public AuthorizationEntity ViewManagerAuthentication()
        {
            // Begins with a Trial entry that the stored entry for this portal replaces at once. A
            // missing, GUID-less or stale entry triggers RemoteAuthentication.
            var returnEntity = FullTrial(VersionType.Trial);
            int Number = 0;
            try
            {
                var store = new AuthorizationSkinStore(this, BaseModuleName);
                var list = store.StoreReader();
                returnEntity = FindByPortal(list);
                // Trace: with Number at 0, an entry verified in the last seven days sets Number to
                // 3, the increment takes it to 4, and no server call is made. Otherwise each pass
                // calls RemoteAuthentication and adds 1, up to three calls. Since
                // ContrastAuthorization stamps most results with the current time, another pass
                // happens only when the adopted server entry carries a verification time older
                // than seven days.
                while (Number < 3)
                {
                    if (returnEntity == null || string.IsNullOrEmpty(returnEntity.PortalGUID) || returnEntity.VerificationTime < DateTime.Now.AddDays(-7))
                    {
                        returnEntity = RemoteAuthentication();
                    }
                    else
                    {
                        Number = 3;
                    }
                    Number++;
                }
            }
            catch (Exception)
            { }

            // If RemoteAuthentication throws, the catch returns the previous returnEntity, which
            // is null when no stored entry matched this portal.
            return returnEntity;
        }

        /// <summary>
        /// Remote authorization,TO check the authorization of this information from the authorization server
        /// </summary>
        /// <returns></returns>
        public AuthorizationEntity RemoteAuthentication()
        {
            // The steps run in a fixed order. The store is read so the local entry can be
            // compared. FullPostEntity fills the field that PostServer serializes. The merged
            // entry is put back into the full list so entries for other portals are kept when the
            // file is rewritten. Exceptions propagate to the caller.
            var returnEntity = FullTrial(VersionType.Trial);
            var store = new AuthorizationSkinStore(this, BaseModuleName);
            var list = store.StoreReader();
            returnEntity = FindByPortal(list);
            FullPostEntity();
            // This local holds the server's reply and hides the PostEntity field that was sent.
            var PostEntity = PostServer();
            returnEntity = ContrastAuthorization(returnEntity, PostEntity);
            list = ReplaceAuthorization(list, returnEntity);
            // The file is rewritten on every call, even when only VerificationTime changed.
            store.StoreWriter(list);
            return returnEntity;
        }

        /// <summary>
        /// The contrast information,Comparison by the information and the information on the server stored in the local server
        /// </summary>
        /// <param name="Authorization"></param>
        /// <param name="returnAuthorization"></param>
        /// <returns></returns>
        public AuthorizationEntity ContrastAuthorization(AuthorizationEntity Authorization, AuthorizationEntity returnAuthorization)
        {
            // The first branch needs both entries present, both with a PortalGUID, and a server
            // message without "Error:".
            if (Authorization != null && returnAuthorization != null
                && !string.IsNullOrEmpty(Authorization.PortalGUID) && !string.IsNullOrEmpty(returnAuthorization.PortalGUID)
                && returnAuthorization.ReturnMessage.IndexOf("Error:") < 0)
            {

                // When both are Trial, the local entry is kept, so its trial expiry is not moved
                // by the server. Only the verification time and the message change.
                if (Authorization.ModuleEdition == (int)VersionType.Trial && returnAuthorization.ModuleEdition == (int)VersionType.Trial)
                {
                    Authorization.VerificationTime = DateTime.Now;
                    if (returnAuthorization != null && !string.IsNullOrEmpty(returnAuthorization.ReturnMessage))
                    {
                        Authorization.ReturnMessage = returnAuthorization.ReturnMessage;
                    }
                    return Authorization;
                }
                else if (Authorization.PortalGUID == returnAuthorization.PortalGUID
                    && Authorization.ModuleEdition == returnAuthorization.ModuleEdition
                    && Authorization.ExpirationTime == returnAuthorization.ExpirationTime)
                {
                    // The same portal, edition and expiry also keep the local entry, freshly
                    // stamped. Any mismatch in these three lets the server entry win below.
                    Authorization.VerificationTime = DateTime.Now;
                    if (returnAuthorization != null && !string.IsNullOrEmpty(returnAuthorization.ReturnMessage))
                    {
                        Authorization.ReturnMessage = returnAuthorization.ReturnMessage;
                    }
                    return Authorization;
                }
                else
                {
                    // Example: a local Standard entry expiring next month, compared with a server
                    // Enterprise entry, yields the server entry, which RemoteAuthentication then
                    // stores.
                    return returnAuthorization;
                }
            }
            else if ((Authorization != null && !string.IsNullOrEmpty(Authorization.PortalGUID)) || returnAuthorization.ReturnMessage.IndexOf("Error:") >= 0)
            {
                // Reached when the first test fails but either a local entry with a GUID exists or
                // the server reported "Error:". The local entry, or a new Trial entry, is kept and
                // stamped as verified now, so a server error stops the retry loop in
                // ViewManagerAuthentication.
                if (Authorization == null || string.IsNullOrEmpty(Authorization.PortalGUID))
                {
                    Authorization = FullTrial(VersionType.Trial);
                }
                Authorization.VerificationTime = DateTime.Now;
                if (returnAuthorization != null && !string.IsNullOrEmpty(returnAuthorization.ReturnMessage))
                {
                    Authorization.ReturnMessage = returnAuthorization.ReturnMessage;
                }
                return Authorization;
            }
            else if (returnAuthorization != null && !string.IsNullOrEmpty(returnAuthorization.PortalGUID) && returnAuthorization.ReturnMessage.IndexOf("Error:") < 0)
            {
                // Only the server supplied a usable entry, so it is adopted unchanged.
                return returnAuthorization;
            }


            // Neither side has a usable entry, so a ten-day Trial is the result.
            return FullTrial(VersionType.Trial);
        }


        /// <summary>
        /// Post information to the authorization server
        /// </summary>
        /// <returns></returns>
        public AuthorizationEntity PostServer()
        {
            // Each failure path returns a ten-day Trial entry whose ReturnMessage names the
            // failing step. Only a successful decrypt and parse returns the server's entity.
            var returnEntity = FullTrial(VersionType.Trial);
            XmlFormat xf = new XmlFormat();
            var data = xf.ToXml<OauthPostEntity>(PostEntity);
            if (!string.IsNullOrEmpty(data))
            {
                data = CryptionHelper.EncryptString(data);
                if (!string.IsNullOrEmpty(data))
                {
                    List<string> list = new List<string>();
                    // The encrypted XML is URL-encoded because it is carried as the value of the
                    // single PostData name=value pair.
                    list.Add(string.Format("PostData={0}", Server.UrlEncode(data)));
                    string html = RequestHelper.GetUrlString(UrlString, list);
                    if (!string.IsNullOrEmpty(html))
                    {
                        // Any reply containing "Error:" is treated as a server error and copied
                        // verbatim into ReturnMessage, preserving the marker that
                        // ContrastAuthorization tests.
                        if (html.IndexOf("Error:") == -1)
                        {
                            try
                            {
                                // Decryption and parsing are inside the try, so bad cipher text or
                                // malformed XML turns into a message instead of an exception.
                                html = CryptionHelper.DecryptString(html);
                                if (!string.IsNullOrEmpty(html))
                                {
                                    // A null resolver prevents the parser from fetching external
                                    // DTDs or entities referenced in the reply.
                                    xf.XmlDoc.XmlResolver = null;
                                    xf.XmlDoc.LoadXml(html);
                                    return xf.ToItem<AuthorizationEntity>();
                                }
                                returnEntity.ReturnMessage = "It threw an error when decrypting returning parameters.";
                            }
                            catch (Exception ex)
                            {
                                returnEntity.ReturnMessage = string.Format("{0} \r\n An error occurred when authorized access to information.", ex.Message);
                            }
                        }
                        else
                        {
                            returnEntity.ReturnMessage = html;
                        }
                    }
                    else
                    {
                        //An error occurred visiting the server.
                        returnEntity.ReturnMessage = "It times out when requesting authorization server.";
                    }
                }
                else
                {
                    //Loading post data occurs in module of authorized information encryption error.
                    returnEntity.ReturnMessage = "It threw an error in decrypting parameters when requesting authorization server.";
                }
            }
            else
            {
                //Load postdata occurs in module of serialization error.
                returnEntity.ReturnMessage = "It threw an error when requesting parameter serialization.";
            }
            return returnEntity;
        }

        /// <summary>
        /// Generating with test authorization information
        /// </summary>
        /// <param name="Version"></param>
        /// <returns></returns>
        public AuthorizationEntity FullTrial(VersionType Version)
        {
            // Builds a new entry for this portal through FullTrialEntity. The edition is taken
            // from Version, which is how ReaderLicenseByXml gets a Standard entry.
            AuthorizationEntity TrialEntity = new AuthorizationEntity();
            return FullTrialEntity(TrialEntity, Version);
        }

        /// <summary>
        /// Find the authorization information
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public AuthorizationEntity FindByPortal(List<AuthorizationEntity> list)
        {
            // Returns the first entry whose PortalGUID equals this portal's lower-case GUID, or
            // null. StoreReader never returns null, so the list is non-null on every call path in
            // this class.
            return list.Find(r1 => r1.PortalGUID == PortalGuid);
        }

        /// <summary>
        /// To replace  
        /// </summary>
        /// <param name="list"></param>
        /// <param name="Authorization"></param>
        /// <returns></returns>
        public List<AuthorizationEntity> ReplaceAuthorization(List<AuthorizationEntity> list, AuthorizationEntity Authorization)
        {
            // Overwrites every entry with the same PortalGUID, not only the first, and appends
            // only when none matched. Example: [A(p1), B(p2)] with a p2 entry gives [A, new]; with
            // a p3 entry it gives [A, B, new].
            bool IsAdd = false;
            if (list != null && list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].PortalGUID == Authorization.PortalGUID)
                    {
                        list[i] = Authorization;
                        IsAdd = true;
                    }
                }
            }
            if (!IsAdd)
            {
                // A null or empty list is replaced by a new one, so callers must keep the returned
                // list.
                if (list == null || list.Count <= 0)
                {
                    list = new List<AuthorizationEntity>();
                }
                list.Add(Authorization);
            }
            return list;
        }

        /// <summary>
        /// Fill the entity with the authorization information of the given version
        /// </summary>
        /// <param name="TrialEntity"></param>
        /// <param name="Version"></param>
        /// <returns></returns>
        public AuthorizationEntity FullTrialEntity(AuthorizationEntity TrialEntity, VersionType Version)
        {
            TrialEntity.ModuleName = BaseModuleName;
            TrialEntity.DNNVersion = PortalProperty("Version");
            TrialEntity.Domain = PortalAlias.HTTPAlias;
            TrialEntity.HostGUID = HostGuid;
            TrialEntity.PortalGUID = PortalGuid;
            // Expiry is ten days after the call, so every fallback built here lapses then.
            // AuthorizedTime and VerificationTime are both set to now.
            TrialEntity.ExpirationTime = DateTime.Now.AddDays(10);
            TrialEntity.AuthorizedTime = DateTime.Now;
            TrialEntity.VerificationTime = DateTime.Now;
            TrialEntity.PortalName = PortalSettings.PortalName;
            TrialEntity.Invoice = string.Empty;
            TrialEntity.ModuleEdition = (int)Version;
            return TrialEntity;
        }

        /// <summary>
        /// The generated post the entity
        /// </summary>
        /// <param name="Post"></param>
        /// <returns></returns>
        public OauthPostEntity FullPostEntity(OauthPostEntity Post)
        {
            // Only the identity fields are copied. Times, edition and invoice are left unset on
            // the post entity.
            Post.ModuleName = BaseModuleName;
            Post.DNNVersion = PortalProperty("Version");
            Post.Domain = PortalAlias.HTTPAlias;
            Post.HostGUID = HostGuid;
            Post.PortalName = PortalSettings.PortalName;
            Post.PortalGUID = PortalGuid;
            return Post;
        }

        /// <summary>
        /// Overloading  
        /// </summary>
        public void FullPostEntity()
        {
            // Fills the PostEntity field in place, and PostServer reads that field, so this call
            // must come first.
            PostEntity = FullPostEntity(PostEntity);
        }


        /// <summary>
        /// Host property setting
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="Name"></param>
        /// <param name="DefaultValue"></param>
        /// <returns></returns>
        private string HostSetting(System.Collections.Hashtable ht, string Name, string DefaultValue)
        {
            // Returns the value as a string when the key exists and is not null, and the default
            // otherwise. The shorter overload passes an empty default.
            return ht.Contains(Name) && ht[Name] != null ? Convert.ToString(ht[Name]) : DefaultValue;
        }

        private string HostSetting(System.Collections.Hashtable ht, string Name)
        {
            return HostSetting(ht, Name, string.Empty);
        }

        /// <summary>
        /// Get PortalSetting Property
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public string PortalProperty(DotNetNuke.Entities.Portals.PortalSettings p, string Name)
        {
            var enable = false;
            // Queries DNN's token support on the portal settings for a property at
            // default-settings scope, for the current user, with no format and no culture. The ref
            // flag is required by the call and then ignored. FullTrialEntity and FullPostEntity
            // use this for "Version".
            return p.GetProperty(Name, "", null, PortalSettings.UserInfo, DotNetNuke.Services.Tokens.Scope.DefaultSettings, ref enable);
        }

        public string PortalProperty(string Name)
        {
            return PortalProperty(PortalSettings, Name);
        }

        #endregion CheckAuthorization
        DotNetNuke.Entities.Modules.ModuleController mdcontr = new DotNetNuke.Entities.Modules.ModuleController();

        #endregion PermissionsController
    }
}
