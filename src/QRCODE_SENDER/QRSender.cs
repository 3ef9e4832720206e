using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using QRCoder;

namespace QRCODE_SENDER
{
	public interface IMailManager
	{
		string GenerateMailContent();
		string GenerateMailObject();
		string GetDataQRCODE();
		string GetMailToSend();
		object GetIdentity();
	}

	public class QRSender
	{
		readonly string _host;
		readonly int _port;
		readonly string _fromEmail;
		readonly NetworkCredential _credential;

		public QRSender(string host, int port, string fromEmail, string userName, string password)
		{
			_host = host;
			_port = port;
			_fromEmail = fromEmail;
			_credential = new NetworkCredential(userName, password);
		}

		/// <summary>
		/// Returns the identity of the mail manager once the mail is sent, or the exception paired
		/// with that identity when anything fails, so that one bad mail does not stop the others.
		/// </summary>
		public async Task<object> SendQRCODEMail(IMailManager mailManager)
		{
			try
			{
				using (var client = new SmtpClient(_host, _port) { Credentials = _credential })
				using (var message = new MailMessage(_fromEmail, mailManager.GetMailToSend(), mailManager.GenerateMailObject(), mailManager.GenerateMailContent()) { IsBodyHtml = true })
				{
					var png = new PngByteQRCode(QRCodeGenerator.GenerateQrCode(mailManager.GetDataQRCODE(), QRCodeGenerator.ECCLevel.Q)).GetGraphic(10);
					message.Attachments.Add(new Attachment(new MemoryStream(png), "QRCODE.png", "image/png"));
					await client.SendMailAsync(message);
				}
				return mailManager.GetIdentity();
			}
			catch (Exception ex)
			{
				return new Tuple<Exception, object>(ex, mailManager.GetIdentity());
			}
		}
	}
}
