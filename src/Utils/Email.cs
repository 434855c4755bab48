using System;
using System.Net.Mail;

namespace WebSafetyAnalyser.Utils
{
	/// <summary>
	/// Envia emails em HTML; servidor, porta e remetente vêm de system.net/mailSettings no App.config.
	/// </summary>
	public static class Email
	{
		public static void send(String subject, String body, String to)
		{
			send(subject, body, null, to);
		}

		public static void send(String subject, String body, String attachmentPath, String to)
		{
			using (MailMessage message = new MailMessage()) {
				message.To.Add(to);
				message.Subject = subject;
				message.Body = body;
				message.IsBodyHtml = true;
				if (attachmentPath != null) {
					message.Attachments.Add(new Attachment(attachmentPath));
				}
				using (SmtpClient client = new SmtpClient()) {
					client.Send(message);
				}
			}
		}
	}
}
