/*
 * Sends an EmailInfo through DNN's Mail.SendMail as normal-priority UTF-8 HTML. SMTP server,
 * credentials and SSL come from MailSettings. SendMailAsync runs the same work on a thread-pool
 * task. The string returned is Mail.SendMail's result, or empty when nothing was sent.
 */
using DotNetNuke.Entities.Host;
using DotNetNuke.Services.Mail;
using System;
using System.Threading.Tasks;

namespace NorteNor.FormBuilder
{
    public class NetHelper
    {
        public async static Task<string> SendMailAsync(EmailInfo mailInfo) => await Task.Run(() => SendMail(mailInfo)).ConfigureAwait(false);
        public static string SendMail(EmailInfo mailInfo)
        {
            //邮箱发送地址
            var MailFrom = string.IsNullOrEmpty(mailInfo.MailFrom) ? Host.HostEmail : mailInfo.MailFrom;
            string sendResult = string.Empty;
            try
            {
                // A blank MailTo skips sending entirely and returns an empty string without error.
                if (!mailInfo.MailTo.IsNullOrWhiteSpace())
                {
                    sendResult = Mail.SendMail(MailFrom, mailInfo.MailTo, mailInfo.MailCC, mailInfo.MailBCC, mailInfo.ReplyTo, MailPriority.Normal, mailInfo.Subject,
                          MailFormat.Html, System.Text.Encoding.UTF8, mailInfo.Content, mailInfo.Attachments, mailInfo.MailSettings.GetValue<string>("SMTPServer", ""),
                          mailInfo.MailSettings.GetValue<string>("SMTPAuthentication", ""), mailInfo.MailSettings.GetValue<string>("SMTPUsername", ""),
                          mailInfo.MailSettings.GetValue<string>("SMTPPassword", ""), mailInfo.MailSettings.GetValue<bool>("EnableSMTPSSL", false));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return sendResult;
        }
    }
}
