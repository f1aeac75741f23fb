/*
 * Builds and sends HTML mail with SmtpClient from an EmailItem that carries recipients, sender,
 * server settings and credentials. The three send methods build the message the same way.
 * SendEmail validates the recipient, wraps the text in a fixed HTML greeting and signature, and
 * sets credentials only for the SpeciedUser authentication type. SendEmail2 and SendEmail3 send
 * item.Message as the body and always log in as FromUser; the last of them sends asynchronously.
 * Each method catches every exception and reports it as a ResultItem with IsOk false and the item
 * in Data, rather than throwing.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Common.Common.Enumerations;
using Common.Common.Extensions;
using Common.Common.Generics;

namespace Common.Common.Helpers
{
    public class EmailHelper : Singleton<EmailHelper>
    {
        /// <summary>
        /// On success only Message is set, so IsOk keeps whatever value ResultItem's constructor
        /// gives it.
        /// </summary>
        public ResultItem SendEmail(EmailItem item)
        {
            var result = new ResultItem();
            try
            {
                // A null item or an empty ToUser is rejected before any mail object is created.
                if (item == null || item.ToUser.IsNullOrEmpty())
                {
                    result.IsOk = false;
                    result.Message = "ToUser can not be empty!";
                    return result;
                }

                using var msg = new MailMessage();
                using var smtpClient = new SmtpClient();

                // ToUser is a semicolon-separated list and empty entries are dropped, so "a;;b;"
                // yields the two recipients a and b. An address that MailAddress cannot parse
                // throws and lands in the catch.
                var adresses = item.ToUser.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).TrimArray();
                for (int i = 0; i < adresses.Length; i++)
                {
                    msg.To.Add(new MailAddress(adresses[i]));
                }

                if (!string.IsNullOrEmpty(item.CCUser))
                {
                    var cCAdresses = item.CCUser.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).TrimArray();
                    for (int i = 0; i < cCAdresses.Length; i++)
                    {
                        msg.CC.Add(new MailAddress(cCAdresses[i]));
                    }
                }

                // A non-empty Sender becomes the From address. Otherwise FromUser is used, which
                // is also the SMTP login name when credentials are set.
                msg.From = item.Sender.IsNullOrEmpty() ? new MailAddress(item.FromUser) : new MailAddress(item.Sender);
                msg.Subject = item.Subject;
                msg.IsBodyHtml = true;
                // item.Message is inserted into the HTML without encoding, so any markup it
                // contains is rendered.
                string htmlBody = "<html><body> <p>Dear Customer, </p> <p> " + item.Message + "</p> <p>Best Regards,<br>https://www.updatecenter.example</br> </p> </body> </html> ";
                msg.Body = htmlBody;

                smtpClient.Port = item.Port;
                smtpClient.Host = item.Host;
                smtpClient.EnableSsl = item.EnableSSL;
                // With default credentials switched off, no credentials are sent at all unless the
                // authentication type is SpeciedUser. In that case FromUser and Password log in,
                // and network delivery is set explicitly.
                smtpClient.UseDefaultCredentials = false;
                if (item.EmailAuthenticationType == EmailSettingsAuthenticationTypeEnum.SpeciedUser)
                {
                    smtpClient.Credentials = new NetworkCredential(item.FromUser, item.Password);
                    smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                }

                smtpClient.Send(msg);

                result.Message = "E-Mail has been sent successfully";
                return result;
            }
            catch (Exception ex)
            {
                result.IsOk = false;
                // The bare exception message is returned, and the item is echoed back in Data.
                result.Message = ex.Message ?? "";
                result.Data = item;
                return result;
            }
        }

        /// <summary>
        /// This method does no null or empty ToUser check; a null item or null ToUser throws inside
        /// the try and comes back as an error result. The body is item.Message as given, and
        /// authentication with FromUser and Password is unconditional.
        /// </summary>
        public ResultItem SendEmail2(EmailItem item)
        {
            var result = new ResultItem();
            try
            {
                using var msg = new MailMessage();
                using var smtpClient = new SmtpClient();

                var adresses = item.ToUser.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).TrimArray();
                for (int i = 0; i < adresses.Length; i++)
                {
                    msg.To.Add(new MailAddress(adresses[i]));
                }

                if (!string.IsNullOrEmpty(item.CCUser))
                {
                    var cCAdresses = item.CCUser.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).TrimArray();
                    for (int i = 0; i < cCAdresses.Length; i++)
                    {
                        msg.CC.Add(new MailAddress(cCAdresses[i]));
                    }
                }

                msg.From = item.Sender.IsNullOrEmpty() ? new MailAddress(item.FromUser) : new MailAddress(item.Sender);
                msg.Subject = item.Subject;
                msg.IsBodyHtml = true;
                msg.Body = item.Message;

                smtpClient.Port = item.Port;
                smtpClient.Host = item.Host;
                smtpClient.EnableSsl = item.EnableSSL;
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(item.FromUser, item.Password);
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                smtpClient.Send(msg);

                result.Message = "Email has been sent successfully";
                return result;
            }
            catch (Exception ex)
            {
                result.IsOk = false;
                // Errors from this method carry a fixed prefix, whereas SendEmail returns the bare
                // exception message.
                result.Message = "Email error occured : " + ex.Message;
                result.Data = item;
                return result;
            }
        }

        /// <summary>
        /// This method works like SendEmail2 but sends with SendMailAsync. The using declarations
        /// span the whole try block, so msg and smtpClient are disposed only after the awaited send
        /// finishes.
        /// </summary>
        public async Task<ResultItem> SendEmail3(EmailItem item)
        {
            var result = new ResultItem();
            try
            {
                using var msg = new MailMessage();
                using var smtpClient = new SmtpClient();

                var adresses = item.ToUser.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).TrimArray();
                for (int i = 0; i < adresses.Length; i++)
                {
                    msg.To.Add(new MailAddress(adresses[i]));
                }

                if (!string.IsNullOrEmpty(item.CCUser))
                {
                    var cCAdresses = item.CCUser.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).TrimArray();
                    for (int i = 0; i < cCAdresses.Length; i++)
                    {
                        msg.CC.Add(new MailAddress(cCAdresses[i]));
                    }
                }

                msg.From = item.Sender.IsNullOrEmpty() ? new MailAddress(item.FromUser) : new MailAddress(item.Sender);
                msg.Subject = item.Subject;
                msg.IsBodyHtml = true;
                msg.Body = item.Message;

                smtpClient.Port = item.Port;
                smtpClient.Host = item.Host;
                smtpClient.EnableSsl = item.EnableSSL;
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(item.FromUser, item.Password);
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                await smtpClient.SendMailAsync(msg);

                result.Message = "Email has been sent successfully";
                return result;
            }
            catch (Exception ex)
            {
                result.IsOk = false;
                result.Message = "Email error occured : " + ex.Message;
                result.Data = item;
                return result;
            }
        }
    }

    /// <summary>
    /// Holds the data for one email. The six-argument constructor fills only the server and account
    /// settings, so recipients, subject, message and Sender must be set afterwards.
    /// </summary>
    public class EmailItem
    {
        public string Sender { get; set; }
        public string FromUser { get; set; }
        public string Password { get; set; }
        public string ToUser { get; set; }
        /// <summary>
        /// This field is optional and uses the same semicolon-separated form as ToUser.
        /// </summary>
        public string CCUser { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool EnableSSL { get; set; }
        public EmailSettingsAuthenticationTypeEnum EmailAuthenticationType { get; set; }

        public EmailItem(string host, int port, bool enableSSL, EmailSettingsAuthenticationTypeEnum emailAuthenticationType, string fromUser, string password)
        {
            Host = host;
            Port = port;
            EnableSSL = enableSSL;
            EmailAuthenticationType = emailAuthenticationType;
            FromUser = fromUser;
            Password = password;
        }
        public EmailItem()
        {

        }
    }
}
