/*
 * Sends one email between the configured addresses when SendEmailNotification is set. The
 * parameterless SmtpClient takes its server from the application's mail configuration, and
 * exceptions from Send reach the caller.
 */
using System.Net.Mail;

namespace ValmeFen
{
    class SMTPClient
    {
        internal static void SendEmailNotification(string messageSubject, string messageBody)
        {
            var settings = new ValmeFen.Properties.Settings();
            if (settings.SendEmailNotification)
            {
                using (MailMessage mm = new MailMessage(settings.EmailNotificationFrom, settings.EmailNotificationTo, messageSubject, messageBody))
                using (SmtpClient smtpClient = new SmtpClient())
                {
                    smtpClient.Send(mm);
                }
            }
        }
    }
}
