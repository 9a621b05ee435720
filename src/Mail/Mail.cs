/*
 * Builds and sends mail through System.Net.Mail. Callers get a message from CreateMessageInstance,
 * fill its fields and recipients, then send it once to all recipients or as one copy per address.
 * Each send goes through a new MailMessage and SmtpClient.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace Telrino.Plugins.Mail
{
    public enum MessageType
    {
        Text,
        Html
    }

    public interface IMailMessage
    {
        List<string> EmailTo { get; }
        string EmailFrom { get; set; }
        string EmailSubject { get; set; }
        string EmailMessage { get; set; }
        MessageType MessageType { get; set; }
    }

    /// <summary>
    /// Sends messages through System.Net.Mail.SmtpClient, set up by App.config's system.net/mailSettings.
    /// </summary>
    public class Mail
    {
        /// <summary>
        /// Private, so a message can only be obtained through CreateMessageInstance.
        /// </summary>
        sealed class Message : IMailMessage
        {
            public List<string> EmailTo { get; } = new List<string>();
            public string EmailFrom { get; set; }
            public string EmailSubject { get; set; }
            public string EmailMessage { get; set; }
            public MessageType MessageType { get; set; }
        }

        public static Mail CreateInstance()
        {
            return new Mail();
        }

        public static IMailMessage CreateMessageInstance()
        {
            return new Message();
        }

        /// <summary>
        /// Sends one message to all of EmailTo.
        /// </summary>
        public void SendMail(IMailMessage message)
        {
            // All addresses go in the To of one message, so each recipient sees the others.
            Send(message, message.EmailTo);
        }

        /// <summary>
        /// With sendSeparately, each address gets a copy of its own and sees no other recipient.
        /// </summary>
        public void SendEmail(IMailMessage message, bool sendSeparately)
        {
            if (!sendSeparately)
            {
                SendMail(message);
                return;
            }
            // n addresses mean n SMTP sends; a failure propagates and stops the loop, with the
            // earlier copies already sent.
            foreach (var address in message.EmailTo)
                Send(message, new[] { address });
        }

        static void Send(IMailMessage message, IEnumerable<string> addresses)
        {
            using (var mailMessage = new MailMessage())
            using (var client = new SmtpClient())
            {
                // With no From set, SmtpClient falls back to the from attribute of the
                // mailSettings configuration.
                if (!string.IsNullOrEmpty(message.EmailFrom))
                    mailMessage.From = new MailAddress(message.EmailFrom);
                foreach (var address in addresses)
                    mailMessage.To.Add(address);
                mailMessage.Subject = message.EmailSubject;
                mailMessage.Body = message.EmailMessage;
                mailMessage.IsBodyHtml = message.MessageType == MessageType.Html;
                client.Send(mailMessage);
            }
        }
    }
}
