/*
 * Builds and sends QR-code mails to eligible individuals and records who has received one.
 * Qrcode_Controler is a lazily created singleton whose bounds and site code come from an XML
 * config, so SetConfig must run before getControler or any method that calls it. getParamAppQrcode
 * caches one ParamApp holding the mail definition, mail provider, bounds and site code, and the
 * Save methods refresh parts of it. SendMailsAsync wraps each individual in a MailManagerQRAccess,
 * hands it to QRSender and handles results as sends finish: successes are stored and raised
 * through the static event, and failures are collected with their messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using QRCODE_DAL;
using QRCODE_SENDER;
using QRCODE_TRANSPORT;
using System.Runtime.CompilerServices;

namespace QRCODE_CONTROLER
{
	class InformationTraceHelper
	{
		/// <summary>
		/// Prefixes the caller's member name, so a call from getControler yields "getControler
		/// Message : ...", and one from the constructor yields ".ctor Message ...".
		/// </summary>
		internal static string InfoTrace(string message, [CallerMemberName] string member = "")
		{
			return $"{member} {message}";
		}
	}
	/// <summary>
	/// Supplies one individual's mail body, subject, QR payload and recipient; the recipient is the
	/// individual's manager address, not the individual's own.
	/// </summary>
	class MailManagerQRAccess : IMailManager
	{
		MailDefinition _mailDef;
		IndividuInfo _indivInfo;
		int _codageSite;
		public MailManagerQRAccess(MailDefinition mailDef, IndividuInfo indivInfo, int codageSite)
		{
			_mailDef = mailDef;
			_codageSite = codageSite;
			_indivInfo = indivInfo;
		}

		public string GenerateMailContent()
		{
			return $"<html><body><div>{ReplaceTags(_mailDef.LETTRE_TYPE, _indivInfo)}</div></body></html>";
		}

		public string GenerateMailObject()
		{
			return _mailDef.OBJET_MAIL;
		}

		public string GetDataQRCODE()
		{
			// Site code zero-padded to five digits, then 0, the badge number and 0; site 42 with
			// badge 1234 gives "00042012340".
			return _codageSite.ToString("D5") + $"0{_indivInfo.NumBadge}0";
		}

		public string GetMailToSend()
		{
			return _indivInfo.ResponsableMail;
		}

		private static string ReplaceTags(string content, IndividuInfo individu)
		{
			// Each tag is replaced with the matching field of the individual, and [DATE] becomes
			// today's date with the full French month name.
			return new string(content).Replace("[NOM]", individu.Nom)
				.Replace("[PRENOM]", individu.Prenom)
				.Replace("[REGIME]", individu.Regime)
				.Replace("[DIVISION]", individu.Division)
				.Replace("[BADGE]", $"{individu.NumBadge}")
				.Replace("[RESPONSABLE]", individu.Responsable)
				.Replace("[ADRESSE1]", individu.Adress1)
				.Replace("[ADRESSE2]", individu.Adress2)
				.Replace("[CPOSTAL]", individu.CodePostal)
				.Replace("[VILLE]", individu.Ville)
				.Replace("[SESSION]", individu.Session)
				.Replace("[PASS]", individu.Password)
				.Replace("[DATE]", System.DateTime.Now.ToString("d MMMM yyy", System.Globalization.CultureInfo.CreateSpecificCulture("fr-FR")));
		}

	    public object GetIdentity()
	    {
	        return _indivInfo;
	    }
	}

	public class IndividuEventArgs : EventArgs
	{
		public IndividuInfo IndivInfo { get; set; }
	}

	public class Qrcode_Controler
	{
		static Qrcode_Controler _controler;
		static MailProvider _mailProvider;
		static ParamApp _paramAppQrcode;
		static XElement _Config;
		public readonly int BorneMin;
		public readonly int BorneMax;
		public readonly int CodageSite;

		public static event EventHandler eventHandler;
		public string Name { get; }

		public static void SetConfig(XElement configToApply)
		{
			_Config = configToApply;
		}

		/// <summary>
		/// The instance is built once from the config present at that moment; a later SetConfig
		/// does not rebuild it.
		/// </summary>
		public static Qrcode_Controler getControler()
		{
			if (_Config == null)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace("Message : tentative d'utilisation du controleur sans Config associé définit. Use SetConfig first."), null);
			}
			if (_controler == null)
			{
				_controler = new Qrcode_Controler(_Config);
			}
			return _controler;
		}

		/// <summary>
		/// Built on first use only; afterwards only the Save methods replace its MailDef or
		/// MailPro.
		/// </summary>
		public static ParamApp getParamAppQrcode()
		{
			if (_paramAppQrcode == null)
			{
				var controler = getControler();
				_paramAppQrcode = new ParamApp
				{
					MailDef = LoadMailDefinition(),
					MailPro = LoadMailProvider(),
					BORNE_MIN = controler.BorneMin,
					BORNE_MAX = controler.BorneMax,
					CodageSite = controler.CodageSite
				};
			}
			return _paramAppQrcode;
		}

		private Qrcode_Controler(XElement configToApply)
		{
			Name = "QR ACCESS";
			try
			{
				var allParms = configToApply.Element("Params");
				// A missing Params element, a missing param or a non-integer value leaves the
				// field at 0; a param without a Name attribute throws and is wrapped below.
				BorneMin = int.TryParse(allParms?.Elements("param").Where(ac => ac.Attribute("Name").Value == "BorneMin").FirstOrDefault()?.Value, out BorneMin) ? BorneMin : default;
				BorneMax = int.TryParse(allParms?.Elements("param").Where(ac => ac.Attribute("Name").Value == "BorneMax").FirstOrDefault()?.Value, out BorneMax) ? BorneMax : default;
				CodageSite = int.TryParse(allParms?.Elements("param").Where(ac => ac.Attribute("Name").Value == "CodageSite").FirstOrDefault()?.Value, out CodageSite) ? CodageSite : default;
			}
			catch (Exception ex)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace($"Message {ex.Message}"), ex);
			}

		}

		public static ICollection<IndividuInfo> GetIndividuEligible()
		{
			try
			{
				getControler();
				// _controler is read directly because getControler has just ensured it exists.
				var resultTri = DataAccesLayerManager.GetIndividuEligible(_controler.BorneMin, _controler.BorneMax);
				var resultSentQrcode = GetIndividuQrcodeSended();
				// Individuals are matched by badge number, so anyone whose badge is already in the
				// sent list is dropped.
				return resultTri.Where(s => !resultSentQrcode.Any(f => f.NumBadge == s.NumBadge)).ToList();
			}
			catch (Exception ex)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace($"Message {ex.Message}"), ex);
			}
		}

		public static ICollection<IndividuInfo> GetIndividuQrcodeSended()
		{
			try
			{
				return DataAccesLayerManager.GetIndividuQrcodeSended();
			}
			catch (Exception ex)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace($"Message {ex.Message}"), ex);
			}
		}

		public static void AddIndividuQrcodeSended(IndividuInfo indiv)
		{
			try
			{
				 DataAccesLayerManager.AddIndividuQrcodeSended(indiv);
			}
			catch (Exception ex)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace($"Message {ex.Message}"), ex);
			}
		}

		public static void RestaureIndividuForSendMail(string[] lstNumBadge)
		{
			foreach (var numBadge in lstNumBadge)
			{
				// Entries that are not integers are skipped without error; errors from the data
				// layer are not wrapped here.
				if (int.TryParse(numBadge, out int badge))
				{
					DataAccesLayerManager.RestaureIndividuForSendMail(badge);
				}
			}

		}

		public static void SaveMailDefinition(MailDefinition dataToSave)
		{
			try
			{
				DataAccesLayerManager.SaveMailDefinition(dataToSave);
				// Reloads from storage so the next send uses the saved definition.
				getParamAppQrcode().MailDef = LoadMailDefinition();
			}
			catch (Exception ex)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace($"Message {ex.Message}"), ex);
			}
		}

		private static MailDefinition LoadMailDefinition()
		{
			try
			{
				return DataAccesLayerManager.GetMailDefinition();
			}
			catch (Exception ex)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace($"Message {ex.Message}"), ex);
			}
		}

		public static void SaveMailProvider(MailProvider dataToSave)
		{
			try
			{
				DataAccesLayerManager.SaveMailProvider(dataToSave);
				_mailProvider = null;
				getParamAppQrcode().MailPro = LoadMailProvider();
			}
			catch (Exception ex)
			{
				throw new ControlerException(InformationTraceHelper.InfoTrace($"Message {ex.Message}"), ex);
			}
		}

		/// <summary>
		/// The provider is cached once loaded; SaveMailProvider resets the cache so that the saved
		/// value is read again.
		/// </summary>
		public static MailProvider LoadMailProvider()
		{
			if (_mailProvider == null)
			{
				_mailProvider = DataAccesLayerManager.LoadMailProvider();
			}
			return _mailProvider;
		}

		public static (string Message, ICollection<IndividuInfo> QRNotSended) SendMails()
		{
			// Blocks until every send is handled; an exception arrives wrapped in an
			// AggregateException.
			return SendMailsAsync(GetIndividuEligible()).Result;

		}

		public static async Task<(string Message, ICollection<IndividuInfo> QRNotSended)> SendMailsAsync(ICollection<IndividuInfo> individuEligible)
		{
			var message = string.Empty;
			var qrNotSended = new List<IndividuInfo>();
			if (individuEligible != null)
			{
				var param = getParamAppQrcode();
				var sender = new QRSender(param.MailPro.Host, param.MailPro.Port, param.MailPro.FromEmail, param.MailPro.CredentialUserName, param.MailPro.CredentialUserPassword);
				// Select is lazy, so the sends start only when ToList enumerates it.
				var sendsWithIndividu = individuEligible.Select(indiv => new Tuple<Task<object>, IndividuInfo>(sender.SendQRCODEMail(new MailManagerQRAccess(param.MailDef, indiv, param.CodageSite)), indiv));
				var mailSentTasks = sendsWithIndividu.Select(x => x.Item1) //select tasks
					.ToList();

				while (mailSentTasks.Any())
				{
					// Results are handled in completion order, not in list order.
					var finished = await Task.WhenAny(mailSentTasks);
					if (finished != null)
					{
						// A send yields the IndividuInfo on success, or a tuple pairing the
						// exception with the individual on failure.
						if (finished.Result is IndividuInfo val)
						{
							AddIndividuQrcodeSended(val);
							eventHandler?.Invoke(null, new IndividuEventArgs { IndivInfo = val });
						}
						else if (finished.Result is Tuple<Exception, object> failure)
						{
							qrNotSended.Add(failure.Item2 as IndividuInfo);
							// Messages are appended back to back with no separator.
							message += $"{failure.Item1?.Message}{failure.Item1?.InnerException?.Message}";
						}
						// Removing the handled task is what lets the loop end once all sends are
						// processed.
						mailSentTasks.Remove(finished);
					}


				}
			}
			else
			{
				// A null list sends nothing and returns this message with an empty failure list.
				message = "Liste individuEligible not defined";
			}
			return (message, qrNotSended);
		}
	}
}
