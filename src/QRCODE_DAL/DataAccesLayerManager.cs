using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using QRCODE_TRANSPORT;

namespace QRCODE_DAL
{
	/// <summary>
	/// Data access over the SQLite file QRCODE.db in the working directory; the embedded schema
	/// QRCODE.sql is applied each time a connection opens, so a new file works at once.
	/// </summary>
	public static class DataAccesLayerManager
	{
		static readonly string Schema = new StreamReader(typeof(DataAccesLayerManager).Assembly.GetManifestResourceStream("QRCODE_DAL.QRCODE.sql")).ReadToEnd();

		public static List<IndividuInfo> GetIndividuEligible(int borneMin, int borneMax)
		{
			return Query<IndividuInfo>("SELECT * FROM INDIVIDU WHERE NumBadge BETWEEN $borneMin AND $borneMax", new { borneMin, borneMax });
		}

		public static List<IndividuInfo> GetIndividuQrcodeSended()
		{
			return Query<IndividuInfo>("SELECT INDIVIDU.* FROM INDIVIDU JOIN QRCODE_SENDED ON QRCODE_SENDED.NumBadge = INDIVIDU.NumBadge", null);
		}

		public static void AddIndividuQrcodeSended(IndividuInfo indiv)
		{
			Execute("INSERT OR IGNORE INTO QRCODE_SENDED (NumBadge) VALUES ($NumBadge)", new { indiv.NumBadge });
		}

		public static void RestaureIndividuForSendMail(int badge)
		{
			Execute("DELETE FROM QRCODE_SENDED WHERE NumBadge = $badge", new { badge });
		}

		public static MailDefinition GetMailDefinition()
		{
			return Query<MailDefinition>("SELECT * FROM MAIL_DEFINITION", null)[0];
		}

		public static void SaveMailDefinition(MailDefinition mailDefinition)
		{
			Execute("UPDATE MAIL_DEFINITION SET OBJET_MAIL = $OBJET_MAIL, LETTRE_TYPE = $LETTRE_TYPE", mailDefinition);
		}

		public static MailProvider LoadMailProvider()
		{
			return Query<MailProvider>("SELECT * FROM MAIL_PROVIDER", null)[0];
		}

		public static void SaveMailProvider(MailProvider mailProvider)
		{
			Execute("UPDATE MAIL_PROVIDER SET Host = $Host, Port = $Port, FromEmail = $FromEmail, CredentialUserName = $CredentialUserName, CredentialUserPassword = $CredentialUserPassword", mailProvider);
		}

		/// <summary>
		/// Opens the database with its schema applied, and binds each property of values as the
		/// parameter of the same name.
		/// </summary>
		static SqliteCommand Command(string sql, object values)
		{
			var connection = new SqliteConnection("Data Source=QRCODE.db");
			connection.Open();
			var command = connection.CreateCommand();
			command.CommandText = Schema;
			command.ExecuteNonQuery();
			command.CommandText = sql;
			foreach (var property in values?.GetType().GetProperties() ?? Array.Empty<System.Reflection.PropertyInfo>())
			{
				command.Parameters.AddWithValue("$" + property.Name, property.GetValue(values) ?? DBNull.Value);
			}
			return command;
		}

		static void Execute(string sql, object values)
		{
			using (var command = Command(sql, values))
			using (command.Connection)
			{
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Reads each row into a new T, setting each property from the column of the same name.
		/// </summary>
		static List<T> Query<T>(string sql, object values) where T : new()
		{
			var result = new List<T>();
			using (var command = Command(sql, values))
			using (command.Connection)
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					var item = new T();
					foreach (var property in typeof(T).GetProperties())
					{
						var value = reader[property.Name];
						property.SetValue(item, value is DBNull ? null : Convert.ChangeType(value, property.PropertyType));
					}
					result.Add(item);
				}
			}
			return result;
		}
	}
}
