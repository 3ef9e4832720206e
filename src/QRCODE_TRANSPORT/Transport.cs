/*
 * Plain data classes that carry rows and settings between the data layer and its callers. The data
 * layer's reader fills each property from the result column of the same name, converted to the
 * property's type, so a property added here needs a column of that name in every query read into
 * its class.
 */
namespace QRCODE_TRANSPORT
{
	public class IndividuInfo
	{
		public string Nom { get; set; }
		public string Prenom { get; set; }
		public string Regime { get; set; }
		public string Division { get; set; }
		/// <summary>
		/// Inclusive BETWEEN bounds in GetIndividuEligible select on this value, and QRCODE_SENDED
		/// records sent people by it.
		/// </summary>
		public int NumBadge { get; set; }
		public string Responsable { get; set; }
		public string ResponsableMail { get; set; }
		public string Adress1 { get; set; }
		public string Adress2 { get; set; }
		public string CodePostal { get; set; }
		public string Ville { get; set; }
		public string Session { get; set; }
		public string Password { get; set; }
	}

	public class MailDefinition
	{
		public string OBJET_MAIL { get; set; }
		public string LETTRE_TYPE { get; set; }
	}

	public class MailProvider
	{
		public string Host { get; set; }
		public int Port { get; set; }
		public string FromEmail { get; set; }
		public string CredentialUserName { get; set; }
		public string CredentialUserPassword { get; set; }
	}

	public class ParamApp
	{
		public MailDefinition MailDef { get; set; }
		public MailProvider MailPro { get; set; }
		public int BORNE_MIN { get; set; }
		public int BORNE_MAX { get; set; }
		public int CodageSite { get; set; }
	}
}
