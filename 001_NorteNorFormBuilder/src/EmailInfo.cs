/*
 * Holds one outgoing HTML mail for NetHelper.SendMail: its addresses, subject, body, attachments
 * and SMTP settings. Each constructor fills only a subset of these members, so callers set the
 * rest themselves.
 */
using System.Collections;
using System.Collections.Generic;

namespace NorteNor.FormBuilder
{
    public class EmailInfo
    {
        string[] _Attachments;

        /// <summary>
        /// SendMail reads its SMTP values from MailSettings, not from this Hashtable.
        /// </summary>
        public Hashtable Settings { get; set; }
        public Dictionary<string, dynamic> MailSettings { get; set; }
        /// <summary>
        /// 接收者:可用;间隔多个邮箱
        /// </summary>
        public string MailTo { get; set; }
        /// <summary>
        /// 抄送:可用;间隔多个邮箱
        /// </summary>
        public string MailCC { get; set; }
        /// <summary>
        /// 密送:可用;间隔多个邮箱
        /// </summary>
        public string MailBCC { get; set; }
        /// <summary>
        /// 邮箱Html内容
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// 邮件标题
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// 发送者
        /// </summary>
        public string MailFrom { get; set; }
        /// <summary>
        /// 附件
        /// </summary>
        public string[] Attachments { get => _Attachments; set => _Attachments = value; }
        /// <summary>
        /// Starts empty rather than null and is handed straight to the mail sender.
        /// </summary>
        public string ReplyTo { get; set; } = "";

        public EmailInfo()
        {
        }

        /// <summary>
        /// Sets Settings but not MailSettings, CC, BCC or attachments.
        /// </summary>
        public EmailInfo(string mailTo, string content, string subject, string mailFrom, Hashtable settings)
        {
            this.MailTo = mailTo;
            this.Content = content;
            this.Subject = subject;
            this.MailFrom = mailFrom;
            this.Settings = settings;
        }

        public EmailInfo(string mailTo, string content, string subject)
        {
            this.MailTo = mailTo;
            this.Content = content;
            this.Subject = subject;
        }

        /// <summary>
        /// Copies only MailTo, Content, Subject and MailFrom. Settings, MailSettings, CC, BCC and
        /// attachments are left null, and ReplyTo keeps its empty default.
        /// </summary>
        public EmailInfo(EmailInfo mInfo)
        {
            this.MailTo = mInfo.MailTo;
            this.Content = mInfo.Content;
            this.Subject = mInfo.Subject;
            this.MailFrom = mInfo.MailFrom;
        }
    }
}
