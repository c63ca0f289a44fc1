using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Passwords.Models;
using Passwords.Properties;

namespace Passwords.Utils
{
	/// <summary>
	/// The sync service's address and the transfer encryption of a password's fields.
	/// </summary>
	public static class ServiceUtil
	{
		private const string ServicePath = "/PasswordsService";
		private const string FirewallRuleName = "Passwords sync service";

		/// <summary>
		/// The address the sync service listens on, built from the address and port settings.
		/// </summary>
		public static string ServiceUri
		{
			get { return string.Format("http://{0}:{1}{2}", Settings.Default.ServiceAddress, Settings.Default.Port, ServicePath); }
		}

		/// <summary>
		/// Writes the password's fields, encrypted, into EncryptedDetails; DecryptFields reads them
		/// back with the same key.
		/// </summary>
		public static void EncryptFields(PasswordContract password, AesManaged aes)
		{
			var serializer = new DataContractSerializer(typeof(FieldContract[]));
			using (var stream = new MemoryStream())
			{
				using (ICryptoTransform transform = aes.CreateEncryptor())
				using (var crypto = new CryptoStream(stream, transform, CryptoStreamMode.Write))
				{
					serializer.WriteObject(crypto, password.Fields.ToArray());
				}
				password.EncryptedDetails = stream.ToArray();
			}
		}

		/// <summary>
		/// Returns null when the password carries no encrypted fields.
		/// </summary>
		public static FieldContract[] DecryptFields(PasswordContract password, AesManaged aes)
		{
			if (password.EncryptedDetails == null)
			{
				return null;
			}
			var serializer = new DataContractSerializer(typeof(FieldContract[]));
			using (var stream = new MemoryStream(password.EncryptedDetails))
			using (ICryptoTransform transform = aes.CreateDecryptor())
			using (var crypto = new CryptoStream(stream, transform, CryptoStreamMode.Read))
			{
				return serializer.ReadObject(crypto) as FieldContract[];
			}
		}

		/// <summary>
		/// Reserves the service's URL for every user and opens its port in the firewall.
		/// </summary>
		public static void RegisterFirewall()
		{
			RunElevated(string.Format(
				"netsh http add urlacl url=http://+:{0}{1}/ user=\"{2}\\{3}\" & netsh advfirewall firewall add rule name=\"{4}\" dir=in action=allow protocol=TCP localport={0}",
				Settings.Default.Port, ServicePath, Environment.UserDomainName, Environment.UserName, FirewallRuleName));
		}

		public static void UnregisterFirewall()
		{
			RunElevated(string.Format(
				"netsh http delete urlacl url=http://+:{0}{1}/ & netsh advfirewall firewall delete rule name=\"{2}\"",
				Settings.Default.Port, ServicePath, FirewallRuleName));
		}

		private static void RunElevated(string commands)
		{
			var info = new ProcessStartInfo("cmd.exe", "/c " + commands)
			{
				Verb = "runas",
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};
			try
			{
				using (var process = Process.Start(info))
				{
					process.WaitForExit();
				}
			}
			catch (Win32Exception ex)
			{
				// The user declined the elevation.
				Trace.WriteLine(ex.Message);
			}
		}
	}
}
