using System;
using System.Xml.Linq;
using QRCODE_CONTROLER;

namespace QRCODE_EXAMPLE
{
	/// <summary>
	/// Runs the back end as a front end does: config, eligible people, then the mails.
	/// Started from the root, where it finds example/config.xml and QRCODE.db.
	/// </summary>
	class Program
	{
		static void Main()
		{
			Qrcode_Controler.SetConfig(XElement.Load("example/config.xml"));
			var param = Qrcode_Controler.getParamAppQrcode();
			Console.WriteLine($"Site {param.CodageSite}, badges {param.BORNE_MIN} to {param.BORNE_MAX}");
			Console.WriteLine($"Eligible: {Qrcode_Controler.GetIndividuEligible().Count}");
			Qrcode_Controler.eventHandler += (sender, e) =>
			{
				var individu = ((IndividuEventArgs)e).IndivInfo;
				Console.WriteLine($"Sent: {individu.NumBadge} {individu.Prenom} {individu.Nom}");
			};
			var result = Qrcode_Controler.SendMails();
			Console.WriteLine($"Message: {result.Message}");
			foreach (var individu in result.QRNotSended)
			{
				Console.WriteLine($"Not sent: {individu.NumBadge} {individu.Prenom} {individu.Nom}");
			}
		}
	}
}
