using System.Net;
using System.Net.Mail;

namespace VC_CommonMethod.Model.Email
{
    public static class SendEmail
    {
        /// <summary>
        /// Sends an HTML mail over SMTP with STARTTLS, using the staging or live mail settings as
        /// IsStagingEmail says.
        /// </summary>
        public static void SendEmailMessage(string emailTo, string subject, string body, string senderName, string replyTo)
        {
            var configuration = CommonUtil.Configuration;
            // Any value other than exactly "YES" picks the live settings, and that includes a
            // missing key.
            string settings = configuration["IsStagingEmail"] == "YES" ? "EmailSettings:Staging:" : "EmailSettings:Live:";
            string from = configuration[settings + "FromEmail"];
            using var mailMessage = new MailMessage
            {
                From = new MailAddress(from, senderName),
                Subject = subject,
                Body = body,
                IsBodyHtml = true
            };
            // To.Add accepts a comma-separated list of addresses and throws on a null or empty
            // string. ReplyToList.Add on the next line throws the same way.
            mailMessage.To.Add(emailTo);
            mailMessage.ReplyToList.Add(replyTo);
            // Convert.ToInt32 turns a missing Port setting into 0.
            using var smtpClient = new SmtpClient(configuration[settings + "Host"], Convert.ToInt32(configuration[settings + "Port"]))
            {
                EnableSsl = true,
                Credentials = new NetworkCredential(from, configuration[settings + "FromPassword"])
            };
            smtpClient.Send(mailMessage);
        }
    }
}
