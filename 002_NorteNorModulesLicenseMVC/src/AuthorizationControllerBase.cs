/*
 * Resolves this portal's module license for a DNN MVC controller and re-verifies it against a
 * remote authorization server. AuthorizationControllerStore supplies stored records keyed by
 * portal GUID, and FindByPortal picks this portal's record. FullTrial fills in when none exists.
 * ViewManagerAuthentication calls RemoteAuthentication when the record is missing or verified more
 * than seven days ago. RemoteAuthentication fills the shared PostEntity, sends it encrypted
 * through PostServer, merges the reply in ContrastAuthorization and writes the list back. Identity
 * comes from PortalSettings and ActiveModule, and the cached Authorization record feeds the status
 * properties.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.ComponentModel;

using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using System.Globalization;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Security;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.ComponentModel;
using DotNetNuke.Services.Tokens;
using DotNetNuke.Web;
using System.Dynamic;
using DotNetNuke.Web.Mvc.Framework.Controllers;

namespace NorteNor.Modules.LicenseMVC
{
    /// <summary>
    /// MVC controller base; portal, host and module identity come from DnnController's
    /// PortalSettings, ActiveModule and User.
    /// </summary>
    public class AuthorizationControllerBase : DnnController
    {
        /// <summary>
        /// Request payload filled by FullPostEntity() and serialized by PostServer; it must be
        /// filled before PostServer runs, as RemoteAuthentication does.
        /// </summary>
        OauthPostEntity PostEntity = new OauthPostEntity();
        //DNNGo授權Url
        public string UrlString
        {
            get
            {
                // Endpoint that PostServer sends the encrypted PostData form field to.
                return "http://www.authorization-server.example/DesktopModules/NorteNor_Authorized2/Resource_Xml_3.aspx";
            }
        }
        /// <summary>
        /// Starts as a new entity; the Authorization getter replaces it from the store whenever it
        /// is null or has no PortalGUID.
        /// </summary>
        private AuthorizationEntity _Authorization = new AuthorizationEntity();
        ModuleController mdcontr = new ModuleController();
        public AuthorizationEntity Authorization
        {
            get
            {
                // A reload happens only while the cache lacks a PortalGUID. ReaderLicenseByXml
                // always returns a record carrying this portal's GUID, so later reads on this
                // controller instance reuse the cached value.
                if (_Authorization == null || string.IsNullOrEmpty(_Authorization.PortalGUID))
                {
                    _Authorization = ReaderLicenseByXml();
                }
                return _Authorization;
            }
        }

        /// <summary>
        /// Exposes the alias from PortalSettings and is hidden from designers and serialization;
        /// Domain fields in the generated records read HTTPAlias from it.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public PortalAliasInfo PortalAlias
        {
            get { return this.PortalSettings.PortalAlias; }
        }
        /// <summary>
        /// Builds an Enterprise record for this portal that expires a hundred years from now, with
        /// the same identity fields FullTrialEntity sets.
        /// </summary>
        private AuthorizationEntity CreateEnterprise()
        {
            AuthorizationEntity authorization = new AuthorizationEntity();
            authorization.ModuleName = this.BaseModuleName;
            authorization.DNNVersion = this.PortalProperty("Version");
            authorization.Domain = this.PortalAlias.HTTPAlias;
            authorization.HostGUID = this.HostGuid;
            authorization.PortalGUID = this.PortalGuid;
            authorization.ExpirationTime = DateTime.Now.AddYears(100);
            authorization.AuthorizedTime = DateTime.Now;
            authorization.VerificationTime = DateTime.Now;
            authorization.PortalName = this.PortalSettings.PortalName;
            authorization.Invoice = string.Empty;
            authorization.ModuleEdition = (int)VersionType.Enterprise;
            return authorization;
        }
        string _BaseModuleName = string.Empty;
        public string BaseModuleName
        {
            get
            {
                // Whitespace-only values also count as unset, so the name is reloaded from the
                // module's "ModuleName" property; an explicit non-blank set overrides it.
                if (string.IsNullOrWhiteSpace(_BaseModuleName))
                {
                    _BaseModuleName = this.ModuleProperty("ModuleName");
                }
                return _BaseModuleName;
            }
            set
            {
                _BaseModuleName = value;
            }
        }
        private string _ControlPath = string.Empty;
        public string ControlPath
        {
            get
            {
                // Built once from the module's folder name, for example a folder "Foo" gives
                // "~/DesktopModules/MVC/Foo/"; the trailing slash lets callers append file names
                // directly.
                if (string.IsNullOrWhiteSpace(_ControlPath))
                {
                    _ControlPath = "~/DesktopModules/MVC/" + this.ModuleContext.Configuration.DesktopModule.FolderName + "/";
                }
                return _ControlPath;
            }
        }
        public string ModulePath
        {
            get
            {
                return this.ControlPath;
            }
        }
        public string HostGuid
        {
            get
            {
                // Reads the host-wide "GUID" setting, lowercased; when the setting is absent, the
                // "" default gives an empty string.
                return Convert.ToString(GetHostSetting("GUID", "")).ToLower();
            }
        }
        public string PortalGuid
        {
            get
            {
                // Format "D" gives the 36-character hyphenated form, which is then lowercased.
                // FindByPortal compares stored PortalGUIDs against this exact string, so they must
                // use the same form and case.
                return this.PortalSettings.GUID.ToString("D").ToLower();
            }
        }
        private string GetHostSetting(string key, string defaultValue = "")
        {
            return ComponentBase<IHostController, HostController>.Instance.GetString(key, defaultValue);
        }
        //生成当前注册秘钥
        public string ViewMachineKey()
        {
            return this.ViewMachineKey(BaseModuleName);
        }
        /// <summary>
        /// Joins module name, host GUID and portal GUID as "name|host|portal" and encrypts it with
        /// CryptionHelper, so the key differs if any of the three changes.
        /// </summary>
        public string ViewMachineKey(string ModuleName)
        {
            string machineKey = string.Format("{0}|{1}|{2}", ModuleName, this.HostGuid, this.PortalGuid);
            machineKey = CryptionHelper.EncryptString(machineKey);
            return machineKey;
        }
        /// <summary>
        /// 验证是否过期
        /// </summary>
        public bool IsExpiration
        {
            get
            {
                // Only an expiration strictly earlier than now counts as expired.
                if (Authorization != null && Authorization.ExpirationTime < DateTime.Now)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 验证是否试用版
        /// </summary>
        public bool IsTrial
        {
            get
            {
                // True only for the Trial edition; the Standard fallback from ReaderLicenseByXml
                // is not reported as trial.
                if (Authorization.ModuleEdition == (int)VersionType.Trial)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// 获取授权版本
        /// </summary>
        public VersionType ModuleEdition
        {
            get
            {
                // Casts the stored int directly, so an unmatched number comes back as that raw
                // VersionType value.
                return (VersionType)Authorization.ModuleEdition;
            }
        }
        /// <summary>
        /// 获取授权剩余天数
        /// </summary>
        public int ExpirationDays
        {
            get
            {
                // Takes the absolute tick difference, then whole Days. An expiry 2.5 days ahead
                // gives 2, and one 3.2 days past gives 3, so IsExpiration is needed to tell the
                // two apart.
                TimeSpan lastTime = new System.TimeSpan(Authorization.ExpirationTime.Ticks);
                TimeSpan nowTime = new System.TimeSpan(DateTime.Now.Ticks);
                TimeSpan cost = lastTime.Subtract(nowTime);
                cost = cost.Duration();
                return cost.Days;
            }
        }
        /// <summary>
        /// 根据HOTS,PORTAL读取授权
        /// </summary>
        public AuthorizationEntity ReaderLicenseByXml()
        {
            // The fallback is Standard, not Trial. It is used when nothing is stored for this
            // portal, when the stored record has an empty ModuleName, or when reading throws; the
            // result then expires in ten days.
            AuthorizationEntity returnAuthorization = FullTrial(VersionType.Standard);
            try
            {
                AuthorizationControllerStore authority = new AuthorizationControllerStore(this, this.BaseModuleName);
                List<AuthorizationEntity> list = authority.StoreReader();
                returnAuthorization = FindByPortal(list);
                if (returnAuthorization == null || string.IsNullOrEmpty(returnAuthorization.ModuleName))
                    returnAuthorization = FullTrial(VersionType.Standard);
            }
            catch (Exception)
            {
            }
            return returnAuthorization;
        }
        /// <summary>
        /// 进入管理界面验证
        /// </summary>
        public AuthorizationEntity ViewManagerAuthentication()
        {
            // Bounds the number of remote checks to three.
            int i = 0;
            // Exceptions are swallowed, so the result is whatever was last assigned, starting from
            // this Trial record.
            AuthorizationEntity returnAuthorization = FullTrial(VersionType.Trial);
            try
            {
                AuthorizationControllerStore authority = new AuthorizationControllerStore(this, this.BaseModuleName);
                List<AuthorizationEntity> list = authority.StoreReader();
                returnAuthorization = FindByPortal(list);
                // Each pass calls RemoteAuthentication while the record is missing, lacks a
                // PortalGUID, or was verified more than seven days ago. A fresh record sets i to
                // 3, and the increment then ends the loop. One remote call usually suffices
                // because merged records are normally stamped verified now.
                while (i < 3)
                {
                    if (returnAuthorization == null || string.IsNullOrEmpty(returnAuthorization.PortalGUID) || returnAuthorization.VerificationTime < DateTime.Now.AddDays(-7))
                    {
                        returnAuthorization = RemoteAuthentication();
                    }
                    else
                    {
                        i = 3;
                    }
                    i = i + 1;
                }
            }
            catch (Exception)
            {
            }
            return returnAuthorization;
        }
        /// <summary>
        /// 远程授权
        /// </summary>
        public AuthorizationEntity RemoteAuthentication()
        {
            // Replaced at once by the stored record for this portal, which may be null;
            // ContrastAuthorization copes with that.
            AuthorizationEntity returnAuthorization = FullTrial(VersionType.Trial);
            AuthorizationControllerStore authority = new AuthorizationControllerStore(this, this.BaseModuleName);
            List<AuthorizationEntity> list = authority.StoreReader();
            returnAuthorization = FindByPortal(list);
            // Fills PostEntity before PostServer serializes it; swapping these two calls would
            // send empty identity fields.
            FullPostEntity();
            AuthorizationEntity result = PostServer();
            // The merged record replaces this portal's entry, or is appended, and the full list is
            // saved. A server error therefore still persists the refreshed VerificationTime.
            returnAuthorization = ContrastAuthorization(returnAuthorization, result);
            list = ReplaceAuthorization(list, returnAuthorization);
            authority.StoreWriter(list);
            return returnAuthorization;
        }
        /// <summary>
        /// 对比授权信息
        /// </summary>
        public AuthorizationEntity ContrastAuthorization(AuthorizationEntity Authorization, AuthorizationEntity returnAuthorization)
        {
            // Branch one needs both records to have a PortalGUID and the reply's ReturnMessage to
            // lack the "Error:" marker, which only a server error string copied verbatim by
            // PostServer carries.
            if (Authorization != null && returnAuthorization != null && !string.IsNullOrEmpty(Authorization.PortalGUID) && !string.IsNullOrEmpty(returnAuthorization.PortalGUID) && returnAuthorization.ReturnMessage.IndexOf("Error:") < 0)
            {
                // When both sides are Trial, the local record is kept, stamped verified now, and
                // given the server's message.
                if (Authorization.ModuleEdition == (int)VersionType.Trial && returnAuthorization.ModuleEdition == (int)VersionType.Trial)
                {
                    Authorization.VerificationTime = DateTime.Now;
                    if (returnAuthorization != null && !string.IsNullOrEmpty(returnAuthorization.ReturnMessage))
                    {
                        Authorization.ReturnMessage = returnAuthorization.ReturnMessage;
                    }
                    return Authorization;
                }
                else
                {
                    // If portal, edition and expiration all match, the local record is kept and
                    // re-stamped. Otherwise the server record wins wholesale, for example server
                    // Enterprise over local Standard.
                    if (Authorization.PortalGUID == returnAuthorization.PortalGUID && Authorization.ModuleEdition == returnAuthorization.ModuleEdition && Authorization.ExpirationTime == returnAuthorization.ExpirationTime)
                    {
                        Authorization.VerificationTime = DateTime.Now;
                        if (returnAuthorization != null && !string.IsNullOrEmpty(returnAuthorization.ReturnMessage))
                        {
                            Authorization.ReturnMessage = returnAuthorization.ReturnMessage;
                        }
                        return Authorization;
                    }
                    else
                    {
                        return returnAuthorization;
                    }
                }
            }
            else if ((Authorization != null && !string.IsNullOrEmpty(Authorization.PortalGUID)) || returnAuthorization.ReturnMessage.IndexOf("Error:") >= 0)
            {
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
                return returnAuthorization;
            }
            else
            {
                // Reached when neither side has a usable PortalGUID and no error marker is
                // present.
                return FullTrial(VersionType.Trial);
            }
        }
        /// <summary>
        /// 传递授权服务器
        /// </summary>
        public AuthorizationEntity PostServer()
        {
            // Every failure path returns this ten-day Trial with an explanatory ReturnMessage;
            // only a successful decrypt and XML parse returns the server's record.
            AuthorizationEntity returnAuthorization = FullTrial(VersionType.Trial);
            XmlFormat xml = new XmlFormat();
            // The payload is serialized to XML, encrypted, and URL-encoded into the single
            // PostData form field.
            string postdata = xml.ToXml(this.PostEntity);
            if (!string.IsNullOrEmpty(postdata))
            {
                postdata = CryptionHelper.EncryptString(postdata);
                if (!string.IsNullOrEmpty(postdata))
                {
                    List<string> testList = new List<string>();
                    testList.Add(string.Format("PostData={0}", Server.UrlEncode(postdata)));
                    string result = RequestHelper.GetUrlString(this.UrlString, testList);
                    if (!string.IsNullOrEmpty(result))
                    {
                        // A reply containing "Error:" is copied verbatim into ReturnMessage so
                        // that ContrastAuthorization treats it as a server error.
                        if (result.IndexOf("Error:") == -1)
                        {
                            try
                            {
                                // Decrypt and XML parse failures are caught and reported with the
                                // exception message rather than thrown to the caller.
                                result = CryptionHelper.DecryptString(result);
                                if (!string.IsNullOrEmpty(result))
                                {
                                    xml.XmlDoc.LoadXml(result);
                                    return xml.ToItem<AuthorizationEntity>();
                                }
                                else
                                {
                                    returnAuthorization.ReturnMessage = "It threw an error when decrypting returning parameters.";
                                }
                            }
                            catch (Exception ex)
                            {
                                returnAuthorization.ReturnMessage = string.Format("{0} \r\n An error occurred when authorized access to information.", ex.Message);
                            }
                        }
                        else
                        {
                            returnAuthorization.ReturnMessage = result;
                        }
                    }
                    else
                    {
                        returnAuthorization.ReturnMessage = "It times out when requesting authorization server.";
                    }
                }
                else
                {
                    returnAuthorization.ReturnMessage = "It threw an error in decrypting parameters when requesting authorization server.";
                }
            }
            else
            {
                returnAuthorization.ReturnMessage = "It threw an error when requesting parameter serialization.";
            }
            return returnAuthorization;
        }
        /// <summary>
        /// 全机试用版
        /// </summary>
        /// <param name="Version">版本类型</param>
        public AuthorizationEntity FullTrial(VersionType Version)
        {
            // Each call starts from a new entity, so the returned records are independent of one
            // another.
            AuthorizationEntity TrialEntity = new AuthorizationEntity();
            return FullTrialEntity(TrialEntity, Version);
        }
        /// <summary>
        /// 根据门户查找授权
        /// </summary>
        public AuthorizationEntity FindByPortal(List<AuthorizationEntity> list)
        {
            // Exact, case-sensitive match on the lowercase PortalGuid. It returns the first match
            // or null, and the list must not be null.
            return list.Find(r1 => r1.PortalGUID == PortalGuid);
        }
        /// <summary>
        /// 更新授权
        /// </summary>
        public List<AuthorizationEntity> ReplaceAuthorization(List<AuthorizationEntity> list, AuthorizationEntity Authorization)
        {
            // Every entry with a matching PortalGUID is replaced, so duplicates all end up
            // pointing to the same record. With no match the record is appended, and a new list is
            // created when the input is null or empty.
            bool flag = false;
            if (list != null && list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].PortalGUID == Authorization.PortalGUID)
                    {
                        list[i] = Authorization;
                        flag = true;
                    }
                }
            }
            if (!flag)
            {
                if (list == null || !(list.Count > 0))
                {
                    list = new List<AuthorizationEntity>();
                }
                list.Add(Authorization);
            }
            return list;
        }
        /// <summary>
        /// 获取全部试用授权
        /// </summary>
        public AuthorizationEntity FullTrialEntity(AuthorizationEntity TrialEntity, VersionType Version)
        {
            // Overwrites the identity fields of the given entity in place and returns it. It sets
            // the expiry to ten days from now, AuthorizedTime and VerificationTime to now, Invoice
            // to empty, and the edition to the requested version.
            TrialEntity.ModuleName = this.BaseModuleName;
            TrialEntity.DNNVersion = this.PortalProperty("Version");
            TrialEntity.Domain = this.PortalAlias.HTTPAlias;
            TrialEntity.HostGUID = this.HostGuid;
            TrialEntity.PortalGUID = this.PortalGuid;
            TrialEntity.ExpirationTime = DateTime.Now.AddDays(10);
            TrialEntity.AuthorizedTime = DateTime.Now;
            TrialEntity.VerificationTime = DateTime.Now;
            TrialEntity.PortalName = this.PortalSettings.PortalName;
            TrialEntity.Invoice = string.Empty;
            TrialEntity.ModuleEdition = (int)Version;
            return TrialEntity;
        }
        /// <summary>
        /// Copies the identity fields into the request payload in place; no dates, edition or
        /// invoice are sent.
        /// </summary>
        public OauthPostEntity FullPostEntity(OauthPostEntity Post)
        {
            Post.ModuleName = this.BaseModuleName;
            Post.DNNVersion = this.PortalProperty("Version");
            Post.Domain = this.PortalAlias.HTTPAlias;
            Post.HostGUID = this.HostGuid;
            Post.PortalName = this.PortalSettings.PortalName;
            Post.PortalGUID = this.PortalGuid;
            return Post;
        }
        /// <summary>
        /// 本地授权DotNetNuke固定授权参数封装
        /// </summary>
        public void FullPostEntity()
        {
            // Updates the shared field so that the next PostServer call sends current portal data.
            this.PostEntity = FullPostEntity(this.PostEntity);
        }
        /// <summary>
        /// Returns the hashtable entry as a string, or DefaultValue when the key is missing or maps
        /// to null.
        /// </summary>
        private string HostSetting(Hashtable ht, string Name, string DefaultValue)
        {
            return (ht.Contains(Name) && (ht[Name] != null)) ? Convert.ToString(ht[Name]) : DefaultValue;
        }
        private string HostSetting(Hashtable ht, string Name)
        {
            return HostSetting(ht, Name, String.Empty);
        }
        public string PortalProperty(DotNetNuke.Entities.Portals.PortalSettings p, string Name)
        {
            bool CalledDefault = false;
            // DNN property lookup on the portal settings with a null culture and the portal's
            // current user; FullTrialEntity and FullPostEntity use it to read "Version".
            return p.GetProperty(Name, "", null, this.PortalSettings.UserInfo, Scope.DefaultSettings, ref CalledDefault);
        }
        public string PortalProperty(string Name)
        {
            return this.PortalProperty(this.PortalSettings, Name);
        }
        public string ModuleProperty(DotNetNuke.Entities.Modules.ModuleInfo m, string Name)
        {
            bool CalledDefault = false;
            // Module property lookup with the current culture and the controller's User under
            // default-settings scope; CalledDefault is not examined.
            return m.GetProperty(Name, "", System.Globalization.CultureInfo.CurrentCulture, this.User, Scope.DefaultSettings, ref CalledDefault);
        }
        public string ModuleProperty(string Name)
        {
            return this.ModuleProperty(this.ActiveModule, Name);
        }
    }
}
