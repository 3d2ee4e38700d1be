/*
 * Replaces bracketed tokens in a set of template strings with values from a form submission.
 * Handle stores the args and, when the record has a positive Id, runs ConvertTemplateTokens, which
 * works through the strings in a fixed order: the rendered data table, then the Form#, Config#,
 * Setting#, Record# and Element# tokens. Each pass runs only if some string contains its prefix,
 * and text inserted by an earlier pass is scanned by the later ones. The strings come back in the
 * order they were passed.
 */
using NorteNor.FormBuilder.Controller;
using NorteNor.FormBuilder.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using DotNetNuke.Collections;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Instrumentation;
using Mapster;

namespace NorteNor.FormBuilder.EventBus
{
    public class TemplateTokenHandler
    {

        /// <summary>
        /// Set by Handle; the lazy element list and every replacement pass read it, so Handle must
        /// run first.
        /// </summary>
        public SubmitFormTinyMessageArgs Args { get; set; }

        private List<ElementItem> _AllAllowInEmailElements = null;
        public List<ElementItem> AllAllowInEmailElements
        {
            get
            {
                if (_AllAllowInEmailElements == null || _AllAllowInEmailElements.Count <= 0)
                {
                    //允许在邮件模板中替换的元素
                    var _AllElements = Json.ToList<ElementItem>(Args.FormConfigs.GetValue("ElementList", "[]"));
                    // Uses the same filter as SendMailHandler: the ElementList JSON minus page,
                    // row, col, group, submit and captcha elements. An empty result is re-parsed
                    // on every read.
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

        public string[] Handle(SubmitFormTinyMessageArgs args, params string[] Templates)
        {
            Args = args;
            // The templates come back unchanged when the record has no positive Id or no strings
            // were given.
            if (Args.SubmitRecord != null && Args.SubmitRecord.Id > 0 && Templates != null && Templates.Length > 0)
            {
                Templates = ConvertTemplateTokens(args, Templates);

            }
            return Templates;
        }

        public string[] ConvertTemplateTokens(SubmitFormTinyMessageArgs args, params string[] Templates)
        {
            // [Record#AllData] becomes a table rendered from the mail.RecordTable view. The view
            // gets the allowed elements that are marked ShowInEmail and have a submitted value,
            // with this handler passed as others, and this step runs before the Record# pass.
            if (this.Contains("[Record#AllData]", Templates))
            {
                var SubmittedData = Args.Controller.RenderTemplate("Resources/admin/data/mail.RecordTable.cshtml", new { elements = AllAllowInEmailElements.Where(x => x.ShowInEmail && Args.SubmitRecordDatas.Any(y => y.Name == x.Name)).ToList(), others = this });
                for (var i = 0; i < Templates.Length; i++)
                {
                    if (Templates[i].Contains("[Record#AllData]", StringComparison.OrdinalIgnoreCase))
                    {
                        Templates[i] = Templates[i].ReplaceIgnoreCase("[Record#AllData]", SubmittedData);
                    }

                }
            }

            #region 替换表单Token

            // Runs only when a [Form# token appears and the form has a positive Id. The form is
            // mapped to EmailTagSubmitFormOutput and then to a dictionary, so each key K replaces
            // [Form#K] ignoring case, and null values become empty.
            if (this.Contains("[Form#", Templates) && Args.SubmitForm != null && Args.SubmitForm.Id > 0)
            {
                //表单相关
                var Dic = Mapster.TypeAdapter.Adapt<Dictionary<string, string>>(Mapster.TypeAdapter.Adapt<EmailTagSubmitFormOutput>(Args.SubmitForm));
                foreach (var item in Dic)
                {
                    for (var i = 0; i < Templates.Length; i++)
                    {
                        Templates[i] = Templates[i].ReplaceIgnoreCase("[Form#" + item.Key + "]", item.Value ?? "");
                    }
                };


            }
            #endregion
            #region 替换table config的配置项
            // Each form config entry K replaces [Config#K] with its value, looked up again by key,
            // or with an empty string when absent.
            if (this.Contains("[Config#", Templates))
            {
                foreach (var item in Args.FormConfigs)
                {
                    for (var i = 0; i < Templates.Length; i++)
                    {
                        Templates[i] = Templates[i].ReplaceIgnoreCase("[Config#" + item.Key + "]", Args.FormConfigs.GetValue(item.Key, ""));
                    }

                }
            }
            #endregion

            #region 替换Form Settings配置项
            // Each form setting K replaces [Setting#K] with its value as a string; a null value
            // gives an empty string.
            if (this.Contains("[Setting#", Templates))
            {
                foreach (var item in Args.FormSettings)
                {
                    for (var i = 0; i < Templates.Length; i++)
                    {
                        Templates[i] = Templates[i].ReplaceIgnoreCase("[Setting#" + item.Key + "]", Convert.ToString(item.Value));
                    }

                }
            }
            #endregion

            #region 替换记录相关信息
            // Works like the Form# pass, but with the record mapped through
            // EmailTagSubmitRecordOutput.
            if (this.Contains("[Record#", Templates) && Args.SubmitRecord != null && Args.SubmitRecord.Id > 0)
            {
                //记录相关

                var Dic = Mapster.TypeAdapter.Adapt<Dictionary<string, string>>(Mapster.TypeAdapter.Adapt<EmailTagSubmitRecordOutput>(Args.SubmitRecord));
                foreach (var item in Dic)
                {
                    for (var i = 0; i < Templates.Length; i++)
                    {
                        Templates[i] = Templates[i].ReplaceIgnoreCase("[Record#" + item.Key + "]", item.Value ?? "");
                    }
                }


            }
            #endregion
            #region 替换表单设计项
            if (this.Contains("[Element#", Templates))
            {
                // The allowed elements are mapped to RecordDataUIOutput, and each one gets the
                // first submitted value whose Name matches exactly, or null when nothing was
                // submitted.
                var elementValues = Mapster.TypeAdapter.Adapt<List<RecordDataUIOutput>>(AllAllowInEmailElements);
                elementValues.ForEach(x =>
                {

                    x.Value = Args.SubmitRecordDatas.Where(y => y.Name == x.Name).FirstOrDefault()?.Value;
                });

                foreach (var item in elementValues)
                {
                    // The check looks for the prefix [Element#Name without the closing bracket, so
                    // it can also match a longer name; the replacement itself needs the exact
                    // token.
                    if (this.Contains("[Element#" + item.Name, Templates))
                    {
                        var subValue = item.Value ?? "";
                        // A file value is a JSON list of stored files, and each file becomes a
                        // download link built from the portal alias plus its LinkClick URL,
                        // labelled with the encoded file name. A blank value or "[]" skips this
                        // branch and falls to the final one.
                        if (item.Type == "file" && !subValue.IsNullOrWhiteSpace() && subValue != "[]")
                        {
                            //返回附件列表
                            System.Text.StringBuilder builder = new System.Text.StringBuilder();
                            var FileArray = Json.ToObject<List<DnnFileStorage>>(subValue);
                            foreach (var file in FileArray)
                            {
                                var strlink = DotNetNuke.Common.Globals.LinkClick(
                                       "fileid=" + file.FileId,
                                       Null.NullInteger,
                                       Null.NullInteger, true, false,
                                       Args.PortalSettings.PortalId,
                                       Args.PortalSettings.EnableUrlLanguage, Args.PortalSettings.GUID.ToString());


                                // Each link after the first is preceded by <br />, so three files
                                // give link<br />link<br />link.
                                if (FileArray.IndexOf(file) > 0)
                                {
                                    builder.Append("<br />");
                                }

                                builder.Append($"<a target=\"_blank\" href=\"{DotNetNuke.Common.Globals.AddHTTP(Args.PortalSettings.PortalAlias.HTTPAlias + strlink)}\" download>");
                                builder.Append(WebUtility.HtmlEncode(file.FileName ?? ""));
                                builder.Append("</a>");
                            }
                            subValue = builder.ToString();

                        }
                        else if (item.Type == "html")
                        {
                            // An html element inserts its configured Html rather than the
                            // submitted value, and that Html is not encoded.
                            subValue = item.Element.Html;
                        }
                        else if (item.Type == "signature" && !subValue.IsNullOrWhiteSpace())
                        {
                            // A signature given as a data URI is embedded directly; any other
                            // value is treated as a path under the portal alias. In both cases the
                            // value is encoded into the src attribute.
                            if (subValue.StartsWith("data:image/"))
                            {
                                subValue = "<img src=\"" + WebUtility.HtmlEncode(subValue) + "\" alt=\"signature\" style=\"max-width:100%\" />";
                            }
                            else
                            {
                                subValue = "<img src=\"" + WebUtility.HtmlEncode(DotNetNuke.Common.Globals.AddHTTP(Args.PortalSettings.PortalAlias.HTTPAlias + subValue)) + "\" alt=\"signature\" style=\"max-width:100%\" />";
                            }

                        }
                        else if (item.Type == "checkbox" || item.Type == "multiselect")
                        {
                            // Comma-separated choices become a list, so Red,Blue gives one ul
                            // holding li Red and li Blue, with each item HTML-encoded.
                            if (!string.IsNullOrWhiteSpace(subValue))
                            {
                                System.Text.StringBuilder subbuilder = new System.Text.StringBuilder();
                                subbuilder.Append($"<ul style=\"padding-left:0px;margin-top:0px;\">");
                                foreach (var subListItem in subValue.SplitBySignWithoutEmpty(","))
                                {
                                    subbuilder.AppendFormat("<li>{0}</li>", WebUtility.HtmlEncode(subListItem));
                                }
                                subbuilder.Append($"</ul>");

                                subValue = subbuilder.ToString();
                            }

                        }
                        else
                        {
                            // Any other type is HTML-encoded, including blank file or signature
                            // values.
                            subValue = WebUtility.HtmlEncode(subValue);
                        }
                        for (var i = 0; i < Templates.Length; i++)
                        {
                            Templates[i] = Templates[i].ReplaceIgnoreCase("[Element#" + item.Name + "]", subValue);
                        }

                    }




                };
            }
            #endregion

            return Templates;
        }


        /// <summary>
        /// Rewrites each non-blank entry in place, ignoring case; changes reach the caller only
        /// through an array it passed.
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
        /// True when any non-blank entry contains Token, ignoring case; ConvertTemplateTokens uses
        /// it to skip the passes whose prefix does not appear.
        /// </summary>
        public bool Contains(string Token, params string[] Contents)
        {
            return Contents.Where(x => !string.IsNullOrWhiteSpace(x) && x.Contains(Token, StringComparison.OrdinalIgnoreCase)).Any();
        }


    }

}
