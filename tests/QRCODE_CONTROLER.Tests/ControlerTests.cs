/*
 * Tests the static controller against a new QRCODE.db and an in-process SMTP server on a random
 * port. A static constructor sets the configuration, mail definition and provider once for all
 * tests. Each test inserts people under badges no other test uses, so tests can run in any order
 * over the shared database, mail list and event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using netDumbster.smtp;
using QRCODE_DAL;
using QRCODE_TRANSPORT;
using Xunit;

namespace QRCODE_CONTROLER.Tests
{
	/// <summary>
	/// The controller's state is static: the tests share one config, one new database and one SMTP
	/// server, and each test puts in people under badges of its own.
	/// </summary>
	public class ControlerTests
	{
		const string Letter = "[PRENOM] [NOM] [BADGE]";
		/// <summary>
		/// Captured before SetConfig, because the configuration stays set once it is given and no
		/// test could see the unconfigured state later.
		/// </summary>
		static readonly Exception ErrorBeforeConfig;
		static readonly SimpleSmtpServer Server = Configuration.Configure().WithRandomPort().Build();

		static ControlerTests()
		{
			// Starts without rows from an earlier run. The data layer applies the schema on every
			// open, so the new file gets its tables.
			File.Delete("QRCODE.db");
			ErrorBeforeConfig = Record.Exception(() => Qrcode_Controler.getControler());
			// Eligible badges are 100 to 199 inclusive, and the site code is 42.
			Qrcode_Controler.SetConfig(XElement.Parse("<Config><Params><param Name=\"BorneMin\">100</param><param Name=\"BorneMax\">199</param><param Name=\"CodageSite\">42</param></Params></Config>"));
			// Both settings are saved before the parameters are first read.
			Qrcode_Controler.SaveMailDefinition(new MailDefinition { OBJET_MAIL = "Code", LETTRE_TYPE = Letter });
			SaveProvider("site@example.com");
		}

		static void SaveProvider(string fromEmail)
		{
			// Points mail at the local test server. No user name or password is given, so both are
			// null.
			Qrcode_Controler.SaveMailProvider(new MailProvider { Host = "127.0.0.1", Port = Server.Configuration.Port, FromEmail = fromEmail });
		}

		static IndividuInfo[] AddPeople(string mail, params int[] badges)
		{
			// Writes straight to INDIVIDU. The returned objects are built here, not read back, so
			// the fields not inserted stay null.
			using (var connection = new SqliteConnection("Data Source=QRCODE.db"))
			{
				connection.Open();
				return badges.Select(badge =>
				{
					var command = connection.CreateCommand();
					command.CommandText = "INSERT INTO INDIVIDU (Nom, Prenom, NumBadge, ResponsableMail) VALUES ('Martin', $prenom, $badge, $mail)";
					command.Parameters.AddWithValue("$prenom", "P" + badge);
					command.Parameters.AddWithValue("$badge", badge);
					command.Parameters.AddWithValue("$mail", mail);
					command.ExecuteNonQuery();
					return new IndividuInfo { Nom = "Martin", Prenom = "P" + badge, NumBadge = badge, ResponsableMail = mail };
				}).ToArray();
			}
		}

		static IEnumerable<int> Badges(IEnumerable<IndividuInfo> people)
		{
			return people.Select(individu => individu.NumBadge).ToList();
		}

		[Fact]
		public void ControlerNeedsConfigThenGivesBoundsAndSiteCode()
		{
			Assert.IsType<ControlerException>(ErrorBeforeConfig);
			var param = Qrcode_Controler.getParamAppQrcode();
			Assert.Equal((100, 199, 42), (param.BORNE_MIN, param.BORNE_MAX, param.CodageSite));
		}

		[Fact]
		public void EligiblePeopleHaveBadgesWithinBothBounds()
		{
			// 99 and 200 lie just outside the bounds and 100 and 199 lie on them, which checks
			// that both bounds are inclusive.
			AddPeople("parent@example.com", 99, 100, 199, 200);
			var badges = Badges(Qrcode_Controler.GetIndividuEligible());
			Assert.Contains(100, badges);
			Assert.Contains(199, badges);
			Assert.DoesNotContain(99, badges);
			Assert.DoesNotContain(200, badges);
		}

		[Fact]
		public void SentPeopleAreNotEligibleUntilRestored()
		{
			var individu = AddPeople("parent@example.com", 120)[0];
			Qrcode_Controler.AddIndividuQrcodeSended(individu);
			Assert.Contains(120, Badges(Qrcode_Controler.GetIndividuQrcodeSended()));
			Assert.DoesNotContain(120, Badges(Qrcode_Controler.GetIndividuEligible()));
			// The non-numeric entry is listed first, and badge 120 must still be restored after
			// it.
			Qrcode_Controler.RestaureIndividuForSendMail(new[] { "not a badge", "120" });
			Assert.DoesNotContain(120, Badges(Qrcode_Controler.GetIndividuQrcodeSended()));
			Assert.Contains(120, Badges(Qrcode_Controler.GetIndividuEligible()));
		}

		[Fact]
		public void SavedMailDefinitionIsReadBack()
		{
			Qrcode_Controler.SaveMailDefinition(new MailDefinition { OBJET_MAIL = "Votre code", LETTRE_TYPE = Letter });
			Assert.Equal("Votre code", Qrcode_Controler.getParamAppQrcode().MailDef.OBJET_MAIL);
		}

		[Fact]
		public void ProviderSavedAfterParametersWereReadIsTheOneGiven()
		{
			// Reads the parameters before the save, so the second check shows that a later save
			// reaches getParamAppQrcode.
			Qrcode_Controler.getParamAppQrcode();
			SaveProvider("school@example.com");
			Assert.Equal("school@example.com", Qrcode_Controler.LoadMailProvider().FromEmail);
			Assert.Equal("school@example.com", Qrcode_Controler.getParamAppQrcode().MailPro.FromEmail);
		}

		[Fact]
		public void SendMailsMailsEachEligibleWithItsQrcodeAndRecordsIt()
		{
			AddPeople("parent@example.com", 150);
			var raised = new List<int>();
			EventHandler handler = (sender, e) => raised.Add(((IndividuEventArgs)e).IndivInfo.NumBadge);
			Qrcode_Controler.eventHandler += handler;
			var result = Qrcode_Controler.SendMails();
			// The handler is removed so that sends in other tests do not add to this list.
			Qrcode_Controler.eventHandler -= handler;
			Assert.Equal(string.Empty, result.Message);
			Assert.Empty(result.QRNotSended);
			Assert.Contains(150, raised);
			Assert.Contains(150, Badges(Qrcode_Controler.GetIndividuQrcodeSended()));
			Assert.DoesNotContain(150, Badges(Qrcode_Controler.GetIndividuEligible()));
			// The server holds mail from every test. The body must carry the letter filled with
			// first name, name and badge ("P150 Martin 150"), which finds this test's mail.
			var mail = Server.ReceivedEmail.Single(received => received.MessageParts[0].BodyData.Contains("P150 Martin 150"));
			// Compared with the current definition, since SavedMailDefinitionIsReadBack may change
			// the subject first.
			Assert.Equal(Qrcode_Controler.getParamAppQrcode().MailDef.OBJET_MAIL, mail.Subject);
			Assert.Contains("image/png", mail.MessageParts[1].HeaderData);
		}

		[Fact]
		public async Task FailedMailsComeBackWithTheirErrorAndAreNotRecorded()
		{
			// The empty address makes this one mail fail while 301 still goes out.
			var bad = AddPeople("", 300)[0];
			var good = AddPeople("parent@example.com", 301)[0];
			var result = await Qrcode_Controler.SendMailsAsync(new[] { bad, good });
			Assert.Same(bad, Assert.Single(result.QRNotSended));
			Assert.NotEmpty(result.Message);
			var sent = Badges(Qrcode_Controler.GetIndividuQrcodeSended());
			Assert.Contains(301, sent);
			Assert.DoesNotContain(300, sent);
			// A null list yields only a message and no failed people.
			result = await Qrcode_Controler.SendMailsAsync(null);
			Assert.Equal("Liste individuEligible not defined", result.Message);
			Assert.Empty(result.QRNotSended);
		}
	}
}
