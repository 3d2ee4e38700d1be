/*
 * Renders a stored DNN form and accepts its posted submissions. Views takes the form named by the
 * BindFormId module setting and injects the submit URL, hidden page URLs, a reCAPTCHA field and an
 * encrypted FormValidateForgery token into the form's container div, while CaptchaImage keeps a
 * hashed image answer in a per-form cookie. SubmitForm runs the post through license, form,
 * permission, login, token, captcha and block-list checks, and returns the first failure. It then
 * saves a record, turns uploads and signatures into portal files, stores the field values,
 * publishes an event for subscribers such as mail, and returns token-filled confirmations with a
 * fresh token.
 */
using NorteNor.FormBuilder.EventBus;
using NorteNor.FormBuilder.Models;
using DotNetNuke.Common;
using DotNetNuke.Common.Utilities;
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Security;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Web.Mvc.Framework.Controllers;
using DotNetNuke.Web.Mvc.Framework.ActionFilters;
using HtmlAgilityPack;
using Mapster;
using MiniExcelLibs.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace NorteNor.FormBuilder.Controller
{
    /// <summary>
    /// These filters apply to every action. SubmitForm and CaptchaImage add AllowAnonymous, and
    /// several actions set their own access level (View, Edit or Anonymous) with a further
    /// DnnModuleAuthorize.
    /// </summary>
    [DnnHandleError]
    [DnnModuleAuthorize]
    public class FormBuilderController : MvcControllerBase
    {
        /// <summary>
        /// The repositories are set only by the constructor and are never null once it returns,
        /// since each is checked with Requires.NotNull first.
        /// </summary>
        private readonly IMailTemplateRepository _mailTemplateRepository;
        private readonly IFormRepository _formRepository;
        private readonly IFormConfigRepository _formConfigRepository;
        private readonly IRecordRepository _recordRepository;
        private readonly IRecordDataRepository _recordDataRepository;

        /// <summary>
        /// Used when the framework builds the controller with no arguments. It takes the
        /// ServiceLocator instance of each repository, whose second type argument is the default
        /// implementation, and hands them to the injecting constructor.
        /// </summary>
        public FormBuilderController()
            : this(ServiceLocator<IMailTemplateRepository, MailTemplateRepository>.Instance,
                ServiceLocator<IFormRepository, FormRepository>.Instance,
                ServiceLocator<IFormConfigRepository, FormConfigRepository>.Instance,
                ServiceLocator<IRecordRepository, RecordRepository>.Instance,
                ServiceLocator<IRecordDataRepository, RecordDataRepository>.Instance)
        {
        }

        /// <summary>
        /// Takes the repositories from the caller. Requires.NotNull throws for a null one before
        /// any field is assigned.
        /// </summary>
        public FormBuilderController(IMailTemplateRepository mailTemplateRepository, IFormRepository formRepository, IFormConfigRepository formConfigRepository, IRecordRepository recordRepository, IRecordDataRepository recordDataRepository)
        {
            // Created here so that actions such as Index can add menu entries to it.
            ModuleActions = new ModuleActionCollection();
            Requires.NotNull(mailTemplateRepository);
            Requires.NotNull(formRepository);
            Requires.NotNull(formConfigRepository);
            Requires.NotNull(recordRepository);
            Requires.NotNull(recordDataRepository);
            _mailTemplateRepository = mailTemplateRepository;
            _formRepository = formRepository;
            _formConfigRepository = formConfigRepository;
            _recordRepository = recordRepository;
            _recordDataRepository = recordDataRepository;
        }

        /// <summary>
        ///  提交
        /// </summary>
        /// <param name="FormId"></param>
        /// <param name="HasAdminPage">true:预览提交 </param>
        /// <returns></returns>
        [AllowAnonymous, HttpPost]
        public RESTfulResult SubmitForm(int FormId, bool HasAdminPage = false)
        {
            // recordFields gets the values that are stored with the record. InputForm gets every
            // posted field, including the hidden URL and token fields that the checks and the
            // record header read.
            var recordFields = new Dictionary<string, string>();

            var InputForm = new Dictionary<string, string>();

            // LoadLicense sets the same module name before it reads the license values.
            BaseModuleName = "NorteNor.FormBuilder";

            if (IsExpiration)
            {
                return Error(Lang("Module authorization has expired."));
            }

            if (Request.Form == null || Request.Form.Count <= 0)
            {
                return Error(Lang("The form information you submitted is empty and cannot be submitted."));
            }

            // A key that starts with one of the helper prefixes, ignoring case, stays out of
            // recordFields but still goes into InputForm. With FormId 7, "FormUrl7",
            // "GoogleRecaptcha_Encoded7" and "FormValidate_Encoded7" go only into InputForm, while
            // a field named "Email" goes into both.
            foreach (var key in Request.Form.AllKeys)
            {
                if (!(new string[]
                {
                "FormUrl"+FormId,
                "ReferringUrl"+FormId,
                "GoogleRecaptcha_Encoded",
                "ImageRecaptcha_Encoded",
                "FormValidate_Encoded",
                }).ToList().Exists(x => key.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
                {
                    recordFields.Set(key, Request.Form[key]);
                }
                InputForm.Set(key, Request.Form[key]);
            }

            // The form must belong to the current portal, have a positive Id and be Active;
            // otherwise nothing is stored.
            var formItem = _formRepository.Get(PortalId, FormId);
            if (formItem == null || formItem.Id <= 0 || formItem.Status != FormStatus.Active)
            {
                return Error(Lang("The form does not exist or is disabled."));
            }
            // Configs hold string values (form HTML, Elements, Resources) and settings hold typed
            // objects. A submission needs both to be non-empty.
            var formConfigs = _formConfigRepository.GetDictsByFormId(PortalId, FormId);
            var formSettings = _formConfigRepository.GetSettingByFormId(PortalId, FormId);
            if (formConfigs == null || formConfigs.Count <= 0 || formSettings == null || formSettings.Count <= 0)
            {
                return Error(Lang("Form configuration is empty."));
            }
            // Elements is a JSON array of control definitions. A missing entry falls back to "[]",
            // parses to an empty list and ends in the error below.
            List<ElementItem> formElements = formConfigs.GetValue<string>("Elements", "[]").ToList<ElementItem>()
                .ToList();
            if (formElements == null || formElements.Count <= 0)
            {
                return Error(Lang("Form control is not configured."));
            }
            // HasAdminPage marks a preview submit from the admin page and is refused unless the
            // user has edit rights. A preview skips the FormValidateForgery, reCAPTCHA and
            // block-list checks but still checks the image captcha.
            if (HasAdminPage && !HasEdit)
            {
                return Error(Lang("You don't have permission."));
            }
            // FromDisplay above zero means only logged-in users may submit; anonymous visitors
            // have a UserID of zero or below.
            if (User.UserID <= 0 && formSettings.GetValue("FromDisplay", 0) > 0)
            {
                return Error(Lang("The form needs to be submitted after logging in."));
            }
            //不验证提交次数
            FormValidateForgery FormValidateForgery = new FormValidateForgery(Context);
            // ValidateRequest receives all posted fields, including the FormValidate_Encoded field
            // that Views fills with an encrypted token.
            if (!HasAdminPage && !FormValidateForgery.ValidateRequest(FormId, InputForm))
            {
                return Error(Lang("Too many submissions. Please wait a few seconds…"));
            }
            string ErrImageCaptcha = "";
            // The error text comes back through the ref argument and is returned unchanged, so
            // each check decides its own wording.
            if (!SubmitFormToImageCaptcha(formItem, InputForm, formElements, ref ErrImageCaptcha))
            {
                return Error(ErrImageCaptcha);
            }
            string ErrGoogleRecaptcha = "";
            if (!HasAdminPage && !SubmitFormToGoogleRecaptcha(formItem, InputForm, formSettings, ref ErrGoogleRecaptcha))
            {
                return Error(ErrGoogleRecaptcha);
            }
            string ErrBlockRules = "";
            if (!HasAdminPage && !SubmitFormToBlockRules(formItem, InputForm, formSettings, formElements, ref ErrBlockRules))
            {
                return Error(ErrBlockRules);
            }

            // The record header is built from the request, not from recordFields. With
            // HideIPAddress on, the address is passed through HideIp before it is stored, while
            // the block rules still check the raw address.
            var recordItem = new RecordModel
            {
                PortalId = PortalId,
                FormId = FormId,
                IsRead = false,
                Status = RecordStatus.Normal,
                IpAddress = formSettings.GetValue("HideIPAddress", false) ? Request.UserHostAddress.HideIp() : Request.UserHostAddress,
                UserId = User.UserID,
                FormUrl = InputForm.GetValue<string>("FormUrl" + FormId, ""),
                ReferringUrl = InputForm.GetValue<string>("ReferringUrl" + FormId, ""),
                UserAgent = Request.UserAgent,
                CreatedTime = xUserTime.UtcTime(),
                UpdatedTime = xUserTime.UtcTime(),
            };
            // Save is expected to assign the new Id. An Id of zero or below counts as a failed
            // save and falls through to the error at the end.
            _recordRepository.Save(recordItem);
            if (recordItem.Id > 0)
            {
                // Both file steps run before the values are saved because they overwrite entries
                // in recordFields: an upload field becomes a JSON list of stored files and a
                // signature field becomes a file path. SaveByRecordId stores those replaced
                // values.
                UploadFiles(formItem, recordFields, formSettings);

                SignatureToFiles(formItem, recordFields, formSettings, formElements);

                var saveDatas = _recordDataRepository.SaveByRecordId(recordFields, PortalId, recordItem.Id);

                //邮件处理


                SubmitFormTinyMessageArgs eventMessage = new SubmitFormTinyMessageArgs
                {
                    Controller = this,
                    SubmitForm = formItem,
                    SubmitRecord = recordItem,
                    SubmitRecordDatas = saveDatas,
                    FormSettings = formSettings,
                    FormConfigs = formConfigs,
                    Settings = base.ModuleContext.Settings,
                    PortalSettings = base.PortalSettings,
                    MailSettings = MailSettings,
                };
                // Subscribers of the hub get the form, the saved record and its values, both
                // settings dictionaries, the module and portal settings and the mail settings, all
                // in one message.
                container.Resolve<ITinyMessengerHub>().PublishAsync(eventMessage);

                //处理数据
                if (!formSettings.GetValue<bool>("RecordStorage", true))
                {
                    // With RecordStorage off, the record and its values are deleted only after the
                    // event has been published with them. Files written by UploadFiles and
                    // SignatureToFiles stay in the form folder.
                    _recordRepository.Delete(recordItem);
                    _recordDataRepository.Deletes(saveDatas);
                }
                // Placeholders are replaced ignoring case. With RedirectUrl
                // "/thanks?id=[RecordId]" and record 42 the result is "/thanks?id=42". The
                // creation time is URL-encoded before it goes in; the IP address is not.
                string RedirectUrl = formSettings.GetValue<string>("RedirectUrl", "");
                if (!RedirectUrl.IsNullOrWhiteSpace())
                {
                    RedirectUrl = RedirectUrl.ReplaceIgnoreCase("[RecordId]", $"{recordItem.Id}");
                    RedirectUrl = RedirectUrl.ReplaceIgnoreCase("[IpAddress]", recordItem.IpAddress ?? "");
                    RedirectUrl = RedirectUrl.ReplaceIgnoreCase("[CreatedTime]", recordItem.CreatedTime.ToString().UrlEncode() ?? "");
                }
                // Each html, message or alert response overwrites message with its token-filled
                // text, so the last such entry becomes the returned message. Without one, the
                // default text stays.
                string message = Lang("The form is submitted successfully");
                // Confirmation must be stored as a JArray when present, because the value is cast
                // directly. A missing key gives an empty array and an empty response list.
                JArray Responses = formSettings.ContainsKey("Confirmation") ? (JArray)(formSettings["Confirmation"]) : new JArray();
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                if (Responses != null && Responses.Count > 0)
                {

                    list = Responses.ToObject<List<Dictionary<string, object>>>();
                    foreach (var item in list)
                    {
                        if (item.GetValue<string>("type", "") == "html")
                        {
                            // TemplateTokenHandler.Handle returns a sequence and only its first
                            // item is used. An entry without an "html" value uses the current
                            // message as its template.
                            message = new TemplateTokenHandler().Handle(eventMessage, item.GetValue<string>("html", message)).FirstOrDefault();
                            item.Set("html", message);
                        }
                        else if (new string[] { "message", "alert" }.Contains(item.GetValue<string>("type", "")))
                        {
                            message = new TemplateTokenHandler().Handle(eventMessage, item.GetValue<string>("message", message)).FirstOrDefault();
                            item.Set("message", message);
                        }
                        else if (item.GetValue<string>("type", "") == "redirect")
                        {
                            // Redirect entries keep their other fields; only their query string
                            // has its tokens filled in.
                            string queryString = new TemplateTokenHandler().Handle(eventMessage, item.GetValue<string>("queryString", "")).FirstOrDefault();
                            item.Set("queryString", queryString);
                        }
                    }
                }
                // A new token is issued after each successful submit and encrypted with the same
                // "FormValidate"+FormId key that Views uses. It is returned as RefreshToken to
                // take the place of the token Views issued.
                string replaced = DotNetNuke.Common.Utilities.UrlUtils.EncryptParameter(
                         FormValidateForgery.ReCreateToken(formItem.Id).ToString(),
                         "FormValidate" + FormId);
                return Success(message, new
                {
                    RedirectUrl = RedirectUrl,
                    RecordId = recordItem.Id,
                    RefreshToken = replaced,
                    Responses = list
                });
            }
            // Reached only when Save left the record without a positive Id.
            return Error(Lang("Form submission failed."));
        }
        /// <summary>
        /// v3
        /// </summary>
        /// <param name="FormItem"></param>
        /// <param name="InputForm"></param>
        /// <param name="FormSettings"></param>
        /// <returns></returns>
        private bool SubmitFormToGoogleRecaptcha(FormModel FormItem, Dictionary<string, string> InputForm, Dictionary<string, object> FormSettings, ref string ErrorMessage)
        {
            // The check passes unless GoogleRecaptcha_Enable is on in the form settings.
            bool isValid = true;
            if (FormSettings.GetValue<bool>("GoogleRecaptcha_Enable", false))
            {
                // Unlike the image captcha field, this field name carries the form Id, for example
                // "GoogleRecaptcha_Encoded7".
                string googleSiteToken = InputForm.GetValue<string>("GoogleRecaptcha_Encoded" + FormItem.Id, "");
                if (!googleSiteToken.IsNullOrWhiteSpace())
                {
                    var captchaResponse = SubmitFormToGoogleRecaptchaValidate(FormSettings, googleSiteToken);
                    if (captchaResponse != null && captchaResponse.Count > 0)
                    {
                        // JavaScriptSerializer gives a bool for "success", whose ToString is
                        // "True" or "False", hence the lower-case comparison. A missing key counts
                        // as failure.
                        string Status = captchaResponse.ContainsKey("success") ? captchaResponse["success"].ToString() : "false";
                        if (Status.ToLower() != "true")
                        {
                            isValid = false;
                            if (captchaResponse.ContainsKey("error-codes"))
                            {
                                // JavaScriptSerializer turns a JSON array into an ArrayList. Only
                                // its first code is reported, in the form "[code]:text".
                                string errCodes = captchaResponse.ContainsKey("error-codes") ? (captchaResponse["error-codes"] as ArrayList)[0].ToString() : "";
                                switch (errCodes)
                                {
                                    case "missing-input-secret":
                                        ErrorMessage = string.Format("[{0}]:{1}", errCodes, "The secret parameter is missing.");
                                        break;
                                    case "invalid-input-secret":
                                        ErrorMessage = string.Format("[{0}]:{1}", errCodes, "The secret parameter is invalid or malformed.");
                                        break;
                                    case "missing-input-response":
                                        ErrorMessage = string.Format("[{0}]:{1}", errCodes, "The response parameter is missing.");
                                        break;
                                    case "invalid-input-response":
                                        ErrorMessage = string.Format("[{0}]:{1}", errCodes, "The response parameter is invalid or malformed.");
                                        break;
                                    default:
                                        ErrorMessage = string.Format("[{0}]:{1}", errCodes, "The response parameter is invalid or malformed...");
                                        break;
                                }
                            }
                            else if (captchaResponse.ContainsKey("error-net"))
                            {
                                // error-net is not part of the service's reply:
                                // SubmitFormToGoogleRecaptchaValidate adds it, holding the
                                // exception message, when the call fails.
                                ErrorMessage = Convert.ToString(captchaResponse["error-net"]);
                            }
                        }
                        else
                        {
                            // A v3 reply carries a score between 0 and 1. The threshold comes from
                            // SiteSettings, not the form settings, and defaults to 0.5, so a score
                            // of 0.3 is blocked with a message naming it and 0.7 passes. If the
                            // threshold text does not parse, any parsed score passes.
                            if (captchaResponse.ContainsKey("score") && !string.IsNullOrEmpty(captchaResponse["score"].ToString()))
                            {
                                double val = 0.1;
                                if (double.TryParse(captchaResponse["score"].ToString(), out val))
                                {
                                    string minScoreText = SiteSettings.GetValue<string>("GoogleRecaptcha_Score", "0.5");
                                    double minScore = 0;
                                    if (double.TryParse(minScoreText, NumberStyles.Any, CultureInfo.InvariantCulture, out minScore))
                                    {
                                        if (val < minScore)
                                        {
                                            ErrorMessage = string.Format(Lang("The score [{0}] of your access behavior is too low. In order to prevent robots from submitting, this submission has been blocked!"), val);
                                            isValid = false;
                                        }
                                    }
                                }
                                else
                                {
                                    ErrorMessage = Lang("The parameter score is incorrect");
                                    isValid = false;
                                }
                            }
                            else
                            {
                                ErrorMessage = Lang("No parameter score exists");
                                isValid = false;
                            }

                        }
                    }
                }
                else
                {
                    // An enabled check with no token from the page fails at once, without calling
                    // the service.
                    isValid = false;
                    ErrorMessage = Lang("The CAPTCHA is invalid or expired!");
                }
            }

            return isValid;
        }
        /// <summary>
        /// Returns the verification reply as a dictionary. If the request or the parsing throws,
        /// the dictionary holds only "error-net" with the exception message, which
        /// SubmitFormToGoogleRecaptcha uses as the error text.
        /// </summary>
        private Dictionary<string, object> SubmitFormToGoogleRecaptchaValidate(Dictionary<string, object> FormSettings, string EncodedResponse)
        {
            var jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            Dictionary<string, object> dicResponse = new Dictionary<string, object>();
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.Headers[HttpRequestHeader.KeepAlive] = "true";
                    // ServicePointManager.SecurityProtocol is process-wide, so this setting also
                    // applies to outgoing connections the application makes afterwards.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    var PrivateKey = FormSettings.GetValue<string>("GoogleRecaptcha_SecretKey", "");
                    // The secret, the page token and the client address are sent as a form-encoded
                    // POST body to the siteverify endpoint, which answers with JSON.
                    var GoogleResponse = client.UploadString("https://www.google.com/recaptcha/api/siteverify", "POST",
                       $"secret={PrivateKey}&response={EncodedResponse}&remoteip={Request.UserHostAddress}");
                    dicResponse = jsSerializer.Deserialize<Dictionary<string, object>>(GoogleResponse);
                }
            }
            catch (Exception ex)
            {
                dicResponse.Add("error-net", ex.Message);
                return dicResponse;
            }
            return dicResponse;
        }
        /// <summary>
        /// 阻止名单
        /// </summary>
        /// <param name="FormSettings"></param>
        /// <returns></returns>
        private bool SubmitFormToBlockRules(FormModel FormItem, Dictionary<string, string> InputForm, Dictionary<string, object> FormSettings, List<ElementItem> FormElements, ref string ErrorMessage)
        {
            // Each of the three lists is checked only while no earlier one has blocked. Every
            // block gives the same message, so the user is not told which list matched.
            bool isValid = true;
            if (FormSettings.GetValue<bool>("BlockRules_Enable", false))
            {
                List<string> BlockIPlist = SubmitFormToBlockRulesByData(FormSettings, "IP");
                // The client address is compared as an exact string, so each list line must be one
                // full address.
                if (BlockIPlist != null && BlockIPlist.Count > 0 && BlockIPlist.Contains(Request.UserHostAddress))
                {
                    isValid = false;
                    ErrorMessage = Lang("Form submission has been blocked");
                }
                List<string> BlockMaillist = SubmitFormToBlockRulesByData(FormSettings, "Mail");
                if (isValid && BlockMaillist != null && BlockMaillist.Count > 0)
                {
                    // Only the first element of type email is checked. Its posted value must equal
                    // a list line exactly, with case counted, as List.Contains compares.
                    if (BlockMaillist.Contains(InputForm.GetValue<string>(FormElements.Where(x => x.Type == "email").Select(x => x.Name).FirstOrDefault(), "")))
                    {
                        isValid = false;
                        ErrorMessage = Lang("Form submission has been blocked");
                    }
                }

                List<string> BlockKeywordList = SubmitFormToBlockRulesByData(FormSettings, "Keyword");
                if (isValid && BlockKeywordList != null && BlockKeywordList.Count > 0)
                {
                    // Every posted value, hidden fields included, is searched for every keyword
                    // ignoring case. For example, the keyword "casino" blocks a message containing
                    // "Best CASINO deals".
                    if (InputForm.ToArray().
                        Where(r => BlockKeywordList.Exists(k => r.Value.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)).Any())
                    {
                        isValid = false;
                        ErrorMessage = Lang("Form submission has been blocked");
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// Builds one block list from two settings named after RuleName; for example, "IP" reads
        /// BlockRules_IPUrl and BlockRules_IPText. Text downloaded from the URL is cached in the
        /// portal's FormBuilder/cache folder, in a file named after the rule and the MD5 of the
        /// URL, so changing the URL starts a new cache file.
        /// </summary>
        private List<string> SubmitFormToBlockRulesByData(Dictionary<string, object> FormSettings, string RuleName)
        {
            string RuleData = String.Empty;
            List<string> BlockLists = new List<string>();
            string RuleUrl = FormSettings.GetValue<string>("BlockRules_" + RuleName + "Url", "");
            if (!RuleUrl.IsNullOrWhiteSpace())
            {
                FileInfo blockFile = new FileInfo(Request.MapPath(PortalSettings.HomeDirectory + "FormBuilder/cache/BlockRule_" + RuleName + "_" + RuleUrl.StringToMD5() + ".txt"));
                if (blockFile.Exists)
                {
                    // A cache file written less than a day ago is used without a download.
                    if (blockFile.LastWriteTimeUtc.AddDays(1) > DateTime.UtcNow)
                    {
                        RuleData = blockFile.ReadAllText();
                    }
                    else
                    {
                        // The day-old rules stand until a download replaces them.
                        RuleData = blockFile.ReadAllText();
                        using (var client = new WebClient())
                        {
                            try
                            {
                                // An empty download or any exception keeps the stale cached text
                                // read above. Only non-empty text replaces it and rewrites the
                                // cache file.
                                string urlData = client.GetSourceString(RuleUrl, "utf-8");
                                if (!string.IsNullOrEmpty(urlData))
                                {
                                    RuleData = urlData;
                                    blockFile.WriteAllText(urlData);
                                }
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    using (var client = new WebClient())
                    {
                        try
                        {
                            // With no cache file yet, a failed or empty download leaves only the
                            // inline text from the settings.
                            string urlData = client.GetSourceString(RuleUrl, "utf-8");
                            if (!string.IsNullOrEmpty(urlData))
                            {
                                RuleData = urlData;
                                blockFile.WriteAllText(urlData);
                            }
                        }
                        catch { }
                    }
                }
            }
            RuleData = RuleData + (RuleData.IsNullOrWhiteSpace() ? "" : "\r\n") + FormSettings.GetValue<string>("BlockRules_" + RuleName + "Text", "");
            if (!RuleData.IsNullOrWhiteSpace())
            {
                string[] lines = RuleData.SplitByLine();
                if (lines != null && lines.Length > 0)
                {
                    BlockLists = lines.ToList();
                }
            }
            return BlockLists;
        }
        /// <summary>
        /// Image Captcha
        /// </summary>
        /// <param name="FormItem"></param>
        /// <param name="InputForm"></param>
        /// <param name="FormElements"></param>
        /// <returns></returns>
        private bool SubmitFormToImageCaptcha(FormModel FormItem, Dictionary<string, string> InputForm, List<ElementItem> FormElements, ref string ErrorMessage)
        {
            // Runs only when the form has a captcha element. The answer field has no form Id in
            // its name, and only the first captcha element's FailedText is used.
            bool isValid = true;
            if (FormElements.Any(x => x.Type == "captcha"))
            {
                ElementItem captcha = FormElements.Where(x => x.Type == "captcha").FirstOrDefault();
                string EncodedResponse = InputForm.GetValue<string>("ImageRecaptcha_Encoded", "");
                if (!EncodedResponse.IsNullOrWhiteSpace())
                {
                    // The cookie "captcha"+FormId, set by CaptchaImage, holds the MD5 of the
                    // answer joined with Host.GUID. The typed answer is lowercased, joined with
                    // the same GUID and hashed, and the two hashes are compared ignoring case.
                    var captchaHash = new CookieUtil(Context).Get<string>(string.Format("captcha{0}", FormItem.Id), "");
                    // The answer is checked once: its cookie is expired, so a new image is needed for the next try.
                    new CookieUtil(Context).Del(string.Format("captcha{0}", FormItem.Id));
                    if (captchaHash.IsNullOrWhiteSpace() || captchaHash.ToLower() != (EncodedResponse.ToLower() + Host.GUID).StringToMD5().ToLower())
                    {
                        isValid = false;
                        ErrorMessage = Lang(captcha.Args.GetValue<string>("FailedText", "The CAPTCHA verification failed, try again."));
                    }
                }
                else
                {
                    // A form with a captcha element fails when the answer field is empty.
                    isValid = false;
                    ErrorMessage = Lang("Image verification code parameter error.");
                }
            }
            return isValid;
        }

        /// <summary>
        /// Signature Files
        /// </summary>
        /// <param name="FormItem"></param>
        /// <param name="InputForm"></param>
        /// <param name="FormSettings"></param>
        /// <param name="FormElements"></param>
        /// <returns></returns>
        private bool SignatureToFiles(FormModel FormItem, Dictionary<string, string> InputForm, Dictionary<string, object> FormSettings, List<ElementItem> FormElements)
        {
            // Returns true if at least one signature file was stored. Each signature value that is
            // a data URL and passes HasSpaceAvailable for the length of its text is decoded and
            // stored in the form folder. Its entry in the passed dictionary is then replaced by
            // the file's path under the portal home directory, while values that are not data URLs
            // stay as posted.
            Boolean SaveFile = false;
            if (FormElements != null && FormElements.Count > 0)
            {
                var sigElements = FormElements.Where(x => x.Type == "signature").ToList();
                if (sigElements != null && sigElements.Count > 0)
                {
                    IFolderInfo formFolder = GetFormFolder(FormItem.Id);
                    foreach (var item in sigElements)
                    {
                        string signatureData = InputForm.GetValue<string>(item.Name, "");
                        if (!signatureData.IsNullOrWhiteSpace() && signatureData.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && PortalController.Instance.HasSpaceAvailable(FormItem.PortalId, signatureData.Length))
                        {
                            var signatureHash = signatureData.StringToMD5();
                            // The name comes from the MD5 of the data, so the same drawing sent
                            // twice gives the same name, which ReNameFileExists then numbers, as
                            // in "signature-<hash>-1.png".
                            string signatureFileName = "signature-" + signatureHash + ".png";
                            // Only the png, jpeg and webp data URL prefixes are removed before
                            // decoding, and the file is named .png whatever the type.
                            // Convert.FromBase64String throws FormatException when the rest is not
                            // base64.
                            byte[] fileData = Convert.FromBase64String(signatureData.RemoveNormal("data:image/png;base64,", "data:image/jpeg;base64,", "data:image/webp;base64,"));
                            if (fileData != null && fileData.Length > 0)
                            {
                                string tempFileName = ReNameFileExists(formFolder, signatureFileName);
                                IFileInfo dnnFile = FileManager.Instance.AddFile(formFolder, tempFileName, fileData.ToStream(), false);
                                if (dnnFile != null && dnnFile.IsEnabled)
                                {
                                    InputForm.Set(item.Name, PortalSettings.HomeDirectory + dnnFile.RelativePath);
                                    SaveFile = true;
                                }
                            }
                        }
                    }
                }
            }
            return SaveFile;
        }
        /// <summary>
        /// 文件上传
        /// </summary>
        /// <returns></returns>
        private bool UploadFiles(FormModel FormItem, Dictionary<string, string> InputForm, Dictionary<string, object> FormSettings)
        {
            // For each distinct field name, every file posted under it that passes
            // CheckValidFileName and the portal space check is stored in the form folder under a
            // free name. Files that fail are skipped without an error.
            bool Success = true;
            if (Request.Files != null && Request.Files.Count > 0)
            {
                IFolderInfo formFolder = GetFormFolder(FormItem.Id);
                var allKeys = Request.Files.AllKeys.Distinct();
                foreach (var key in allKeys)
                {
                    List<IFileInfo> DnnFiles = new List<IFileInfo>();
                    // The files posted under this key, by index: Mono's HttpFileCollection has no GetMultiple.
                    DotNetNuke.Collections.CollectionExtensions.ForEach(Enumerable.Range(0, Request.Files.Count).Where(i => Request.Files.AllKeys[i] == key).Select(i => Request.Files[i]), PostFile =>
                    {
                        if (CheckValidFileName(PostFile.FileName) && PortalController.Instance.HasSpaceAvailable(FormItem.PortalId, PostFile.ContentLength))
                        {
                            string tempFileName = ReNameFileExists(formFolder, PostFile.FileName, FormSettings.GetValue<bool>("FileNameEncryption", false));
                            IFileInfo dnnFile = FileManager.Instance.AddFile(formFolder, tempFileName, PostFile.InputStream, false);
                            if (dnnFile != null && dnnFile.IsEnabled) DnnFiles.Add(dnnFile);
                        }
                    });
                    // Set once after all files of the key, so a field with several files holds one
                    // JSON array of their DnnFileStorage mappings, and an empty array when none
                    // was stored.
                    InputForm.Set(key, DnnFiles.Adapt<List<DnnFileStorage>>().ToJson());
                }
            }
            return Success;
        }
        /// <summary>
        /// A name is accepted only when it has an extension, the host's allowed-extension whitelist
        /// includes that extension, and the name does not match Globals.FileExtensionRegex.
        /// </summary>
        private bool CheckValidFileName(string fileName)
        {
            string fileExtension = Path.GetExtension(fileName);

            if (string.IsNullOrEmpty(fileExtension))
            {
                return false;
            }

            return Host.AllowedExtensionWhitelist.IsAllowedExtension(fileExtension) && !Globals.FileExtensionRegex.IsMatch(fileName);
        }

        /// <summary>
        /// Returns a name that is free in the folder, keeping the extension from Path.GetExtension.
        /// "report.pdf" stays as is when free, else becomes "report-1.pdf", "report-2.pdf" and so
        /// on. With IsFileNameEncryption, a dash and five hex characters of a new GUID come first,
        /// as in "report-3f9a1.pdf" and then "report-3f9a1-1.pdf".
        /// </summary>
        private string ReNameFileExists(IFolderInfo folder, string fileName, Boolean IsFileNameEncryption = false)
        {
            string fileExtension = Path.GetExtension(fileName);
            // The base name is cut at the last place the extension occurs, so "a.tar.gz" gives
            // "a.tar" and ".gz".
            string filename = fileName.SubString(0, fileName.LastIndexOf(fileExtension));
            string randomSuffix = IsFileNameEncryption ? "-" + Guid.NewGuid().ToString("N").SubString(0, 5) : string.Empty;
            fileName = filename + randomSuffix + fileExtension;
            var i = 1;
            while (FileManager.Instance.FileExists(folder, fileName))
            {
                fileName = $"{filename}{randomSuffix}-{i}{fileExtension}";
                i += 1;
            }
            return fileName;
        }
        /// <summary>
        /// Adds a Manager entry to the module menu, which opens the admin page in a new window for
        /// users with edit rights, and passes the portal's active forms to the view.
        /// </summary>
        [MvcHandleError]
        [DnnModuleAuthorize(AccessLevel = SecurityAccessLevel.View)]
        public ActionResult Index()
        {
            ModuleActions.Add(new ModuleAction(0) { Url = DnnUrl.Action("Index", "Admin"), Title = Lang("Manager"), NewWindow = true, Secure = SecurityAccessLevel.Edit });

            ViewBag.FormList = _formRepository.GetQueryable(PortalId).Where(x => x.Status == FormStatus.Active).ToList().Adapt<List<FormPagedListOutput>>();
            return View();
        }

        /// <summary>
        /// Builds the public form view for the form chosen in the settings views, read from the
        /// BindFormId setting with 0 when unset.
        /// </summary>
        [MvcHandleError]
        [DnnModuleAuthorize(AccessLevel = SecurityAccessLevel.View)]
        public ActionResult Views()
        {
            // The view model is returned early, holding only what is known so far, when no form is
            // bound or the bound form is missing or inactive.
            ViewsUIOutput viewModels = new ViewsUIOutput();

            int formId = viewModels.FormId = GetSetting<int>("BindFormId", 0, true);

            if (formId <= 0)
            {
                return View(viewModels);
            }

            var formItem = viewModels.FormItem = _formRepository.Get(PortalId, formId);
            if (formItem == null || formItem.Id <= 0 || formItem.Status != FormStatus.Active)
            {
                return View(viewModels);
            }
            Dictionary<string, string> formConfigs = viewModels.Configs = _formConfigRepository.GetDictsByFormId(PortalId, formId);
            Dictionary<string, object> formSettings = viewModels.Settings = _formConfigRepository.GetSettingByFormId(PortalId, formId);

            string FormHTML = formConfigs.GetValue<string>("FormHTML", "");
            string FormSubmitFormUrl = viewModels.FormSubmitFormUrl = DnnUrl.Action("SubmitForm", "FormBuilder", new { FormId = formId });
            if (!FormHTML.IsNullOrWhiteSpace())
            {

                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(FormHTML);
                HtmlNode htmlNode = doc?.DocumentNode;
                // The stored HTML must contain a div with id "FormBuilder-"+formId. Without it,
                // the HTML is passed through unchanged and no hidden fields or token are added.
                var divNode = htmlNode?.SelectSingleNode($"//div[@id='FormBuilder-{formId}']");
                if (divNode != null && !divNode.Id.IsNullOrWhiteSpace())
                {
                    // The action attribute is set on the container div and points at SubmitForm
                    // for this form.
                    divNode.SetAttributeValue("action", DnnUrl.Action("SubmitForm", "FormBuilder", new { FormId = formItem.Id }));
                    HtmlNode htmlothers = HtmlNode.CreateNode("<div class=\"form-others\"></div>");
                    // FormUrl and ReferringUrl carry the page address and its referrer so that
                    // SubmitForm can store them with the record; both are attribute-encoded.
                    htmlothers.AppendChild(HtmlNode.CreateNode($"<input type=\"hidden\" id=\"FormUrl{formId}\" name=\"FormUrl{formId}\" value=\"{HttpUtility.HtmlAttributeEncode(Context.Request.GetFullUrl())}\" />"));
                    htmlothers.AppendChild(HtmlNode.CreateNode($"<input type=\"hidden\" id=\"ReferringUrl{formId}\" name=\"ReferringUrl{formId}\" value=\"{HttpUtility.HtmlAttributeEncode(Context.Request.GetUrlReferrer())}\" />"));

                    if (formSettings.GetValue<bool>("GoogleRecaptcha_Enable", false))
                    {
                        // The reCAPTCHA script is loaded with the site key and the page language,
                        // and an empty field is added for the token that SubmitForm reads.
                        BindJavaScriptFile("google.recaptcha", $"https://www.google.com/recaptcha/api.js?render={formSettings.GetValue<string>("GoogleRecaptcha_SiteKey", "")}&hl={this.Language}", Async: true);
                        HtmlNode htmlGoogleRecaptchaEncoded = HtmlNode.CreateNode($"<input type=\"hidden\" id=\"GoogleRecaptcha_Encoded{formId}\" name=\"GoogleRecaptcha_Encoded{formId}\" />");
                        htmlothers.AppendChild(htmlGoogleRecaptchaEncoded);
                    }
                    FormValidateForgery FormValidateForgery = new FormValidateForgery(Context);
                    // The token from CreateToken is encrypted with the key "FormValidate"+formId,
                    // the same key used for the RefreshToken that SubmitForm returns.
                    HtmlNode htmlControlToken = HtmlNode.CreateNode($"<input type=\"hidden\" id=\"FormValidate_Encoded{formId}\" name=\"FormValidate_Encoded{formId}\" value=\"{DotNetNuke.Common.Utilities.UrlUtils.EncryptParameter(FormValidateForgery.CreateToken(formId).ToString(), "FormValidate" + formId)}\" />");
                    htmlothers.AppendChild(htmlControlToken);
                    divNode.AppendChild(htmlothers);

                    //License
                    var licenseMessage = string.Empty;
                    var IsAuthor = LoadLicense(ref licenseMessage);
                    if (!licenseMessage.IsNullOrWhiteSpace())
                    {
                        divNode.AppendChild(HtmlNode.CreateNode(licenseMessage));
                    }
                    // The XPath starts with "//", so it searches the whole document, not just the
                    // container, and matches only a class attribute exactly equal to
                    // "form-pages-main". The form pages are removed when LoadLicense returns
                    // false.
                    if (!IsAuthor) divNode?.SelectSingleNode("//div[@class='form-pages-main']").RemoveAll();


                }
                viewModels.FormHTML = doc?.DocumentNode.OuterHtml;
            }
            List<ResourceEntity> resources = new List<ResourceEntity>();
            // The form's own resources come first, followed by the theme stylesheet, the
            // validation language file, the validation engine and the theme script.
            String resourcesJson = formConfigs.GetValue<string>("Resources", "[]");
            if (!resourcesJson.IsNullOrWhiteSpace() && resourcesJson != "[]")
            {
                resources.AddRange(JsonConvert.DeserializeObject<List<ResourceEntity>>(resourcesJson) ?? new List<ResourceEntity>());
            }
            resources.Add(new ResourceEntity($"{ModulePath}Resources/theme/css/from-theme.css"));
            resources.Add(new ResourceEntity(DnnUrl.ValidationLangJS()));
            resources.Add(new ResourceEntity($"{ModulePath}Resources/plugins/validation/jquery.validationEngine2.min.js"));
            resources.Add(new ResourceEntity($"{ModulePath}Resources/theme/js/from-theme.js"));
            BindResources(resources, Async: false);

            return View(viewModels);
        }
        /// <summary>
        /// Builds the form drop-down from active forms that have a name, newest first, shown as
        /// "Id#Name" (for example "12#Contact"), with the currently bound form selected. BindFormId
        /// is compared as a string.
        /// </summary>
        [MvcHandleError]
        [DnnModuleAuthorize(AccessLevel = SecurityAccessLevel.Edit)]
        public ActionResult ViewSettings()
        {
            Models.Settings settings = new Models.Settings();

            settings.BindFormId = ModuleContext.Configuration.ModuleSettings.GetValue<string>("BindFormId", "0");
            settings.ListForm = new List<SelectListItem>();
            var formlist = _formRepository.GetQueryable(PortalId).Where(r => r.Status == FormStatus.Active && !r.Name.IsNullOrWhiteSpace()).OrderByDescending(x => x.Id).Select(r => new { Id = r.Id, Name = string.Format("{0}#{1}", r.Id, r.Name) }).ToList();
            if (formlist != null && formlist.Count > 0)
            {
                formlist.ForEach(x => settings.ListForm.Add(new SelectListItem { Text = x.Name, Value = x.Id.ToString(), Selected = settings.BindFormId == x.Id.ToString() }));
            }
            return View(settings);
        }

        /// <summary>
        /// Saves the chosen form through UpdateModuleSetting and answers with the module's
        /// settings.
        /// </summary>
        [HttpPost]
        [DnnModuleAuthorize(AccessLevel = SecurityAccessLevel.Edit)]
        public ActionResult ViewSettings(Models.Settings settings)
        {
            ModuleController.Instance.UpdateModuleSetting(ModuleId, "BindFormId", settings.BindFormId);
            return Success(Lang("Saved successfully."), ModuleContext.Configuration.ModuleSettings);
        }

        /// <summary>
        /// Builds the same drop-down as the ViewSettings view.
        /// </summary>
        [MvcHandleError]
        [DnnModuleAuthorize(AccessLevel = SecurityAccessLevel.Edit)]
        public ActionResult Settings()
        {
            Models.Settings settings = new Models.Settings();

            settings.BindFormId = ModuleContext.Configuration.ModuleSettings.GetValue<string>("BindFormId", "0");
            settings.ListForm = new List<SelectListItem>();
            var formlist = _formRepository.GetQueryable(PortalId).Where(r => r.Status == FormStatus.Active && !r.Name.IsNullOrWhiteSpace()).OrderByDescending(x => x.Id).Select(r => new { Id = r.Id, Name = string.Format("{0}#{1}", r.Id, r.Name) }).ToList();
            if (formlist != null && formlist.Count > 0)
            {
                formlist.ForEach(x => settings.ListForm.Add(new SelectListItem { Text = x.Name, Value = x.Id.ToString(), Selected = settings.BindFormId == x.Id.ToString() }));
            }
            return View(settings);
        }

        /// <summary>
        /// Requires the anti-forgery token, and request validation is turned off for this post. The
        /// choice is written into ModuleContext.Configuration.ModuleSettings rather than through
        /// UpdateModuleSetting, and the default route is then shown.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        [DotNetNuke.Web.Mvc.Framework.ActionFilters.ValidateAntiForgeryToken]
        public ActionResult Settings(Models.Settings settings)
        {
            ModuleContext.Configuration.ModuleSettings["BindFormId"] = settings.BindFormId;
            return RedirectToDefaultRoute();
        }

        /// <summary>
        /// Draws a new code and stores the MD5 of its answer joined with Host.GUID in the cookie
        /// "captcha"+FormId, where FormId comes from the request. Each call replaces the cookie, so
        /// only the latest image's answer is accepted.
        /// </summary>
        [AllowAnonymous]
        [MvcHandleError]
        [DnnModuleAuthorize(AccessLevel = SecurityAccessLevel.Anonymous)]
        public ActionResult CaptchaImage()
        {
            var data = CaptchaUtil.GetCaptchaCode();

            var imageData = CaptchaUtil.CreateCaptchaImage(data.Item1);
            new CookieUtil(Context).Set(string.Format("captcha{0}", GetValue<int>("FormId", 0, true)), (data.Item2.ToString() + Host.GUID).StringToMD5());

            return File(imageData, "image/jpeg");
        }

        /// <summary>
        /// On the first call for a portal, RemoteAuthentication runs and InitAuth is set so that
        /// later calls skip it; any exception there is swallowed and the entity stays as newly
        /// created. An expired license returns false with a purchase message, a trial build or
        /// edition 0 returns true with a trial notice, and any other license returns true with no
        /// message.
        /// </summary>
        private bool LoadLicense(ref string LicenseMessage)
        {
            bool IsAuthor = false;
            var licenseEntity = new NorteNor.Modules.LicenseMVC.AuthorizationEntity();
            try
            {
                BaseModuleName = "NorteNor.FormBuilder";
                if (!SiteSettings.GetValue<bool>($"{BaseModuleName}.InitAuth", false))
                {
                    RemoteAuthentication();
                    PortalController.UpdatePortalSetting(PortalId, $"{BaseModuleName}.InitAuth", "true");
                }
                licenseEntity = Authorization;
            }
            catch { }
            if (IsExpiration)
            {
                LicenseMessage = "<div class=\"message-license\"><a target=\"_blank\" href=\"https://www.modulevendor.example/DNNStore.aspx\">It is overdue for this module! Please purchase a license.</a></div>";
                IsAuthor = false;
            }
            else if (IsTrialBuild)
            {
                LicenseMessage = "<div class=\"message-license\">You're on the trial version. Upgrade to full access <a href=\"" + TrialBuildUrl + "\" style=\"color:red;text-decoration: underline;\" target=\"_blank\" class=\"Normal\">here</a></div>";
                IsAuthor = true;
            }
            else if (licenseEntity.ModuleEdition == 0)
            {
                LicenseMessage = "<div class=\"message-license\">Trial Version, Powered By <a  target=\"_blank\" href=\"https://www.modulevendor.example/DNNStore.aspx\">NorteNor</a></div>";
                IsAuthor = true;
            }
            else
            {
                IsAuthor = true;
            }
            return IsAuthor;
        }
    }
}
