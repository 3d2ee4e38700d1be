/*
 * Sends the notification mails for one submitted form record. HandleAsync stores the message args
 * in Args, loads the form's mail templates and, for each enabled template, sends it with its own
 * addresses and then once more for each recipient rule whose conditions match the submitted
 * values. CreateAndSendMail builds each mail through CreateMailHtml, which resolves tokens with
 * TemplateTokenHandler, renders subject and body, and attaches uploaded files gathered by
 * EmailAttachments. Args must be set first, since both lazy lists and the mail builder read it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DotNetNuke.Collections;
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Profile;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Services.Localization;
using DotNetNuke.Services.Mail;
using Mapster;
using NorteNor.FormBuilder.Controller;
using NorteNor.FormBuilder.Models;

namespace NorteNor.FormBuilder.EventBus
{
    public class SendMailHandler
    {
        /// <summary>
        /// Cache for AllAllowInEmailElements; an empty list counts as not loaded, so a form with no
        /// allowed elements re-parses its config on every read.
        /// </summary>
        private List<ElementItem> _AllAllowInEmailElements = null;
        public List<ElementItem> AllAllowInEmailElements
        {
            get
            {
                if (_AllAllowInEmailElements == null || _AllAllowInEmailElements.Count <= 0)
                {
                    //允许在邮件模板中替换的元素
                    var _AllElements = Json.ToList<ElementItem>(Args.FormConfigs.GetValue("ElementList", "[]"));
                    // Parses the ElementList JSON from Args.FormConfigs, defaulting to "[]", and
                    // keeps each element whose Type is not one of the six layout and control types
                    // below; for example page, text and submit elements leave only the text
                    // element.
                    _AllAllowInEmailElements = _AllElements.Where(x => !new[]{
                            "page",
                            "row",
                            "col",
                            "group",
                            "submit",
                            "captcha"
                        }.Contains(x.Type)).ToList();

                }
                return _AllAllowInEmailElements;
            }
        }

        /// <summary>
        /// Cache behind EmailAttachments; it stays null when the form has no file elements, which
        /// CreateMailHtml checks for.
        /// </summary>
        public List<string> _EmailAttachments = null;

        public List<string> EmailAttachments {
            get {
                // Rebuilt while null or empty, so a form with file elements but no uploads queries
                // the files again on every read.
                if (_EmailAttachments == null || _EmailAttachments.Count <= 0)
                {
                    //附件元素列表
                    if (AllAllowInEmailElements.Any(x => x.Type == "file"))
                    {



                        //附件元素列表
                        var AttachmentElements = AllAllowInEmailElements.Where(x => x.Type == "file").ToList();
                        _EmailAttachments = new List<String>();

                        // Each submitted value whose Name matches a file element is a JSON array
                        // of file entries, and one list is parsed per matching value.
                        var FileRecordDatas = Args.SubmitRecordDatas.Where(x => AttachmentElements.Any(y => y.Name == x.Name)).Select(x => Json.ToObject<List<DnnFileStorage>>(x.Value)).ToList();
                        if (FileRecordDatas != null && FileRecordDatas.Count > 0)
                        {
                            foreach (var FileRecordData in FileRecordDatas)
                            {
                                if (FileRecordData != null)
                                {
                                    foreach (var file in FileRecordData)
                                    {
                                        // Entries with a FileId of 0 or less are skipped, as are
                                        // ids FileManager cannot resolve; each resolved file adds
                                        // its physical path, so two uploads in one field add two
                                        // paths.
                                        if (file != null && file.FileId > 0)
                                        {
                                            var fileInfo = FileManager.Instance.GetFile(file.FileId);
                                            if (fileInfo != null && fileInfo.FileId > 0)
                                            {
                                                _EmailAttachments.Add(fileInfo.PhysicalPath);
                                            }
                                        }
                                    }

                                }
                            }

                        }



                    }

                }
                return _EmailAttachments;

            }




        }


        /// <summary>
        /// Stores args in Args before anything else, because the lazy lists, CreateMailHtml and the
        /// token handler all read it; a record without a positive Id sends nothing.
        /// </summary>
        public async Task HandleAsync(SubmitFormTinyMessageArgs args)
        {
            Args = args;

            if (Args.SubmitRecord != null && Args.SubmitRecord.Id > 0)
            {
                // Templates are looked up by the form's portal id and form id, with the trailing
                // true passed through as is.
                List<MailTemplateModel> MailTemplates = DotNetNuke.Framework.ServiceLocator<IMailTemplateRepository, MailTemplateRepository>.Instance.GetMailTemplatesByFormId(Args.SubmitForm.PortalId, Args.SubmitForm.Id, true);
                if (MailTemplates != null && MailTemplates.Count > 0)
                {
                    // Awaits every template's mails, so HandleAsync ends when they are sent.
                    await Task.Run(() =>
                    {
                        // Templates are handled concurrently. Each lambda sends nothing when
                        // Status is off; otherwise it first sends the template with its own
                        // addresses and then runs its recipient rules.
                        return Task.WhenAll(MailTemplates.Select(async mt =>
                        {
                            if (mt.Status)
                            {
                                await this.CreateAndSendMail(mt).ConfigureAwait(false);
                                //设置单个多条件发送
                                if (mt.EnableRecipients.HasValue)
                                {
                                    // Rules run only when EnableRecipients is true and
                                    // RecipientRules holds text; they form a JSON list of
                                    // RuleConfiguration, and each matching rule sends its own copy
                                    // of the mail.
                                    if (mt.EnableRecipients.Value && !string.IsNullOrWhiteSpace(mt.RecipientRules))
                                    {
                                        //匹配数据 依次发送邮件
                                        var Conditions = Json.ToObject<List<RuleConfiguration>>(mt.RecipientRules);
                                        if (Conditions != null && Conditions.Count > 0)
                                        {
                                            foreach (var cf in Conditions)
                                            {
                                                // Decision starts true, so a rule with no Logic
                                                // items, or with a Match other than any or all,
                                                // sends without any check.
                                                bool Decision = true;
                                                // A missing Match defaults to any, and the mode is
                                                // compared after ToLower, so "ALL" and "all" behave
                                                // the same.
                                                string matchMode = cf.Match?.ToLower() ?? "any";
                                                if (cf.Logic != null && cf.Logic.Count > 0)
                                                {
                                                    foreach (var LogicItem in cf.Logic)
                                                    {
                                                        bool _decision = false;
                                                        // A condition holds when some submitted value has
                                                        // the same Name, ignoring case, and for eq the same
                                                        // value, for neq a different value, for empty a
                                                        // blank value, or for not_empty a non-blank one; an
                                                        // unknown Rule leaves it false.
                                                        switch (LogicItem.Rule)
                                                        {
                                                            case "eq":
                                                                //在记录内是否存在Name相等
                                                                if (Args.SubmitRecordDatas.Where(x => x.Name?.ToLower() == LogicItem.Name?.ToLower() && x.Value?.ToLower() == LogicItem.Value?.ToLower()).Any())
                                                                {
                                                                    _decision = true;
                                                                }
                                                                break;
                                                            case "neq":
                                                                //在记录内是否存在Name相等且值不相等的数据
                                                                if (Args.SubmitRecordDatas.Where(x => x.Name?.ToLower() == LogicItem.Name?.ToLower() && x.Value?.ToLower() != LogicItem.Value?.ToLower()).Any())
                                                                {
                                                                    _decision = true;
                                                                }
                                                                break;
                                                            case "empty":
                                                                //在记录内查找数据 Name相等 且 值为空
                                                                if (Args.SubmitRecordDatas.Where(x => x.Name?.ToLower() == LogicItem.Name?.ToLower() && x.Value.IsNullOrWhiteSpace()).Any())
                                                                {
                                                                    _decision = true;
                                                                }
                                                                break;
                                                            case "not_empty":
                                                                //在记录内查找数据 Name相等 且 值不为空
                                                                if (Args.SubmitRecordDatas.Where(x => x.Name?.ToLower() == LogicItem.Name?.ToLower() && !x.Value.IsNullOrWhiteSpace()).Any())
                                                                {
                                                                    _decision = true;
                                                                }
                                                                break;
                                                        }

                                                        // With any, the first true condition ends the loop
                                                        // with Decision true and each false one sets it
                                                        // false, so false then true sends while false, false
                                                        // does not. With all, one false condition is enough,
                                                        // so true, false, true does not send.
                                                        if (matchMode == "any")
                                                        {
                                                            //任意符合条件的话触发 任意一个条件为true则true
                                                            if (_decision) { Decision = true; break; } else { Decision = false; }
                                                        }
                                                        else if (matchMode == "all")
                                                        {
                                                            //符合所有条件的话触发 任意一个条件为false则false
                                                            if (!_decision) { Decision = false; }
                                                        }
                                                    }
                                                }


                                                if (Decision)
                                                {
                                                    // Builds a MailTemplateModel from the template via
                                                    // Mapster and replaces its four address lists with
                                                    // this rule's recipients, grouped by Type ignoring
                                                    // case and joined with semicolons. Recipients of
                                                    // type "To" with "a" and "to" with "b" give MailTo
                                                    // "a;b", and each address is read from MailReplyTo.
                                                    var _MailTemplate = mt.Adapt<MailTemplateModel>();
                                                    _MailTemplate.MailTo = cf.Recipients.Where(x => x.Type.ToLower() == "to").Select(x => x.MailReplyTo).Join(";");
                                                    _MailTemplate.MailCC = cf.Recipients.Where(x => x.Type.ToLower() == "cc").Select(x => x.MailReplyTo).Join(";");
                                                    _MailTemplate.MailBCC = cf.Recipients.Where(x => x.Type.ToLower() == "bcc").Select(x => x.MailReplyTo).Join(";");
                                                    _MailTemplate.MailReplyTo = cf.Recipients.Where(x => x.Type.ToLower() == "reply").Select(x => x.MailReplyTo).Join(";");
                                                    await this.CreateAndSendMail(_MailTemplate).ConfigureAwait(false);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }));

                    });

                }
            }
        }



        /// <summary>
        /// Set by HandleAsync, and it must be assigned before EmailAttachments,
        /// AllAllowInEmailElements or CreateMailHtml is used.
        /// </summary>
        public SubmitFormTinyMessageArgs Args { get; set; }



        /// <summary>
        /// Builds one mail, then sends it. A non-empty error string from SendMailAsync is logged
        /// and thrown, then caught below and logged again through the DNN exception log, so no
        /// failure leaves this method and one failing template does not stop the others in
        /// HandleAsync.
        /// </summary>
        public async Task CreateAndSendMail(MailTemplateModel Template)
        {

            try
            {
                //第一步 解析成可发送的邮件内容
                var Email = await this.CreateMailHtml(Template);
                //第二步 发送邮件
                var error = await NetHelper.SendMailAsync(Email).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    //记录一下日志
                    Args.Controller.WriteLogError("Send Mail Error:" + error);
                    throw new DotNetNuke.Services.Exceptions.ModuleLoadException("Send Mail Error: " + error);
                }

            }
            catch (Exception ex)
            {
                Args.Controller.WriteLogError("Exception occurred: " + ex.Message);
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }


        }

        /// <summary>
        /// Builds the EmailInfo for one template from Args: module and mail settings, optional
        /// attachments, the sender, token-replaced addresses, and the rendered subject and body.
        /// The method does no asynchronous work; the result is wrapped with Task.FromResult.
        /// </summary>
        public async Task<EmailInfo> CreateMailHtml(MailTemplateModel Template)
        {
            var Email = new EmailInfo { Settings = Args.Settings, MailSettings = Args.MailSettings };
            //设置附件
            Email.Attachments = new string[] { };
            //开启附件
            if (Template.EnableAttachments.GetValueOrDefault() && EmailAttachments != null && EmailAttachments.Count > 0)
            {
                // Attachments are added only when the template enables them and uploads exist;
                // otherwise the empty array set above stays in place.
                Email.Attachments = EmailAttachments.ToArray();
            }


            // The sender comes from the form setting SenderEmail; when that is blank, MailFrom is
            // not set here.
            var SenderEmail = Args.FormSettings.GetValue("SenderEmail", "");
            if (!string.IsNullOrWhiteSpace(SenderEmail))
            {
                var SenderEmailName = Args.FormSettings.GetValue("SenderEmailName", "");

                //验证SenderEmail如果没有/不是正确的邮箱地址
                if (!Mail.IsValidEmailAddress(SenderEmail, Null.NullInteger))
                {
                    // A SenderEmail that is not a valid address is treated as a template, so it
                    // and SenderEmailName go through the token handler together and both are
                    // replaced by the results.
                    var EmailReplacedTokens = new TemplateTokenHandler().Handle(Args, SenderEmail, SenderEmailName);

                    SenderEmail = EmailReplacedTokens[0];
                    SenderEmailName = EmailReplacedTokens[1];
                }

                // With a name present, the sender becomes "Name <address>", so Sales and s@host
                // give "Sales <s@host>".
                if (!string.IsNullOrWhiteSpace(SenderEmailName))
                {
                    SenderEmail = string.Format("{0} <{1}>", SenderEmailName, SenderEmail);
                }
                Email.MailFrom = SenderEmail;
            }

            var Subject = Template.MailSubject;
            var Content = Template.MailBody;

            var To = Template.MailTo;
            var Cc = Template.MailCC;
            var Bcc = Template.MailBCC;
            var ReplyTo = Template.MailReplyTo;

            // rData and fData are new, empty objects placed in the render model; the submission
            // reaches the view templates through crData, fsData, Elements and extView.
            var rData = new EmailTagSubmitRecordOutput();
            var fData = new EmailTagSubmitFormOutput();
            //替换邮件模板中的Token为真实的值
            if (!string.IsNullOrWhiteSpace(Subject) || !string.IsNullOrWhiteSpace(Content))
            {
                // Tokens are resolved only when the subject or the body has text. The four address
                // lists go through the same call, so tokens inside addresses are resolved only in
                // that case, and the results come back in the order they were passed.
                var EmailReplacedTokens = new TemplateTokenHandler().Handle(Args, Subject, Content, To, Cc, Bcc, ReplyTo);

                Subject = EmailReplacedTokens[0];
                Content = EmailReplacedTokens[1];
                To = EmailReplacedTokens[2];
                Cc = EmailReplacedTokens[3];
                Bcc = EmailReplacedTokens[4];
                ReplyTo = EmailReplacedTokens[5];

            }
            var Model = new { rData, fData, crData = Args.FormConfigs, fsData = Args.FormSettings, Elements = Args.SubmitRecordDatas, extView = Args.Controller };
            // After token replacement, the subject and the body are rendered as view templates
            // against Model, so template syntax in either can use the six model members.
            Email.Subject = DotNetNuke.Framework.ServiceLocator<IViewTemplate, ViewTemplate>.Instance.RenderForSource(Subject, Model);
            Email.Content = DotNetNuke.Framework.ServiceLocator<IViewTemplate, ViewTemplate>.Instance.RenderForSource(Content, Model);
            Email.MailTo = To;
            Email.MailCC = Cc;
            Email.MailBCC = Bcc;
            Email.ReplyTo = ReplyTo;
            return await Task.FromResult<EmailInfo>(Email);
        }

        /// <summary>
        /// Replaces Token case-insensitively in each non-blank entry, writing back into Contents;
        /// the caller sees the changes only when it passes an array rather than separate arguments.
        /// </summary>
        public void ReplaceTags(string Token, string TokenValue, params string[] Contents)
        {
            for (int i = 0; i < Contents.Length; i++)
            {
                if (!Contents[i].IsNullOrWhiteSpace())
                {
                    Contents[i] = Contents[i].ReplaceIgnoreCase(Token, TokenValue);
                }

            }
        }

        /// <summary>
        /// True when any non-blank entry contains Token, ignoring case; null and blank entries are
        /// skipped.
        /// </summary>
        public bool Contains(string Token, params string[] Contents)
        {
            return Contents.Where(x => !string.IsNullOrWhiteSpace(x) && x.Contains(Token, StringComparison.OrdinalIgnoreCase)).Any();
        }


    }
}
