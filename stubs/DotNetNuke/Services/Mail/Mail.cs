// Stand-in for DotNetNuke: sending mail (DotNetNuke.Services.Mail), only the members the module calls.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using DotNetNuke.Common.Utilities;

namespace DotNetNuke.Services.Mail
{
    public enum MailPriority
    {
        Normal,
        Low,
        High
    }

    public enum MailFormat
    {
        Html
    }

    public static class Mail
    {
        private static string _pickupDirectory;

        /// <summary>
        /// Where mail goes as .eml files when no SMTP server is given; default ~/App_Data/Mail/.
        /// </summary>
        public static string PickupDirectory
        {
            get { return _pickupDirectory ?? (_pickupDirectory = AppPath.Map("~/App_Data/Mail/")); }
            set { _pickupDirectory = value; }
        }

        /// <summary>
        /// This stub checks only a fixed address pattern and ignores portalId, unlike DotNetNuke,
        /// which tests the address against the portal's configured email validation expression.
        /// </summary>
        public static bool IsValidEmailAddress(string emailAddress, int portalId)
        {
            return emailAddress != null && Regex.IsMatch(emailAddress, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Sends through smtpServer ("host" or "host:port"; smtpAuthentication "1" uses smtpUsername and smtpPassword,
        /// "2" the default credentials), or without a server into PickupDirectory. Addresses in to, cc, bcc and
        /// replyTo are separated by ";" or ",". Returns "" when sent, else the error text.
        /// </summary>
        public static string SendMail(string mailFrom, string mailTo, string cc, string bcc, string replyTo, MailPriority priority, string subject, MailFormat bodyFormat, Encoding bodyEncoding, string body, string[] attachments, string smtpServer, string smtpAuthentication, string smtpUsername, string smtpPassword, bool smtpEnableSSL)
        {
            try
            {
                using (var message = new MailMessage())
                using (var client = new SmtpClient())
                {
                    message.From = new MailAddress(mailFrom);
                    AddAddresses(message.To, mailTo);
                    AddAddresses(message.CC, cc);
                    AddAddresses(message.Bcc, bcc);
                    AddAddresses(message.ReplyToList, replyTo);
                    message.Priority = priority == MailPriority.High ? System.Net.Mail.MailPriority.High : priority == MailPriority.Low ? System.Net.Mail.MailPriority.Low : System.Net.Mail.MailPriority.Normal;
                    message.Subject = subject;
                    message.SubjectEncoding = bodyEncoding;
                    message.Body = body;
                    message.BodyEncoding = bodyEncoding;
                    message.IsBodyHtml = bodyFormat == MailFormat.Html;
                    foreach (string attachment in attachments ?? new string[0])
                    {
                        if (File.Exists(attachment))
                        {
                            message.Attachments.Add(new Attachment(attachment));
                        }
                    }

                    if (string.IsNullOrEmpty(smtpServer))
                    {
                        Directory.CreateDirectory(PickupDirectory);
                        client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        client.PickupDirectoryLocation = PickupDirectory;
                        // Mono's pickup writer leaves out Reply-To and names no Bcc recipient; write them as .NET's does.
                        if (message.ReplyToList.Count > 0)
                        {
                            message.Headers["Reply-To"] = message.ReplyToList.ToString();
                        }
                        foreach (MailAddress recipient in message.To.Concat(message.CC).Concat(message.Bcc))
                        {
                            message.Headers.Add("X-Receiver", recipient.Address);
                        }
                    }
                    else
                    {
                        string[] hostPort = smtpServer.Split(':');
                        client.Host = hostPort[0];
                        if (hostPort.Length > 1)
                        {
                            client.Port = int.Parse(hostPort[1]);
                        }
                        client.EnableSsl = smtpEnableSSL;
                        if (smtpAuthentication == "1")
                        {
                            client.Credentials = new NetworkCredential(smtpUsername, smtpPassword);
                        }
                        else if (smtpAuthentication == "2")
                        {
                            client.UseDefaultCredentials = true;
                        }
                    }
                    client.Send(message);
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static void AddAddresses(MailAddressCollection collection, string addresses)
        {
            foreach (string address in (addresses ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (address.Trim().Length > 0)
                {
                    collection.Add(new MailAddress(address.Trim()));
                }
            }
        }
    }
}
