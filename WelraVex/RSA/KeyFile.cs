/*
 * Reads a license key file, checks its RSA signature and returns the license details. The file is
 * base64 text of a JSON wrapper that holds the base64 license JSON, a signature, a format version
 * and a minimum program version. ProcessKeyfile decodes the wrapper, verifies a SHA-512 digest of
 * the license bytes against an embedded public key, then deserializes the license and checks its
 * end dates against the wrapper's version. A bad signature yields the Error placeholder;
 * unsupported or inconsistent formats throw.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RSA
{
	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class KeyFile
	{
		public string Name { get; set; }
		public string Company { get; set; }
		public string Email { get; set; }
		/// <summary>
		/// Quantity is stored as text, for example "1" for an unregistered copy and "0" for the
		/// error placeholder.
		/// </summary>
		public string Quantity { get; set; }
		public string Product { get; set; }
		public string Reference { get; set; }
		public LicenseType License { get; set; }
		public DateTimeOffset LicenseDate { get; set; }
		/// <summary>
		/// Both end dates must be null in format 1.0 and present in 1.1; ValidateFormat enforces
		/// this.
		/// </summary>
		public DateTimeOffset? EndDate { get; set; }
		public DateTimeOffset? SupportEndDate { get; set; }

		/// <summary>
		/// Unused as of format 1.1
		/// </summary>
		[Obsolete("Unused as of format 1.1")]
		public string SubscriptionReference { get; set; }

		/// <summary>
		/// Placeholder for a copy with no key: an Express license dated now, with a quantity of one
		/// and no reference.
		/// </summary>
		public static KeyFile Unregistered()
		{
			return new KeyFile
			{
				Name = "Unregistered",
				Company = "",
				Email = "",
				Quantity = "1",
				Product = "WelraVex",
				Reference = null,
				License = LicenseType.Express,
				LicenseDate = DateTime.Now
			};
		}

		/// <summary>
		/// Returned when the signature does not verify; Name carries the error text and the
		/// quantity is zero.
		/// </summary>
		public static KeyFile Error()
		{
			return new KeyFile
			{
				Name = "Error reading keyfile",
				Company = "",
				Email = "",
				Quantity = "0",
				Product = "WelraVex",
				Reference = null,
				License = LicenseType.Express,
				LicenseDate = DateTime.Now
			};
		}

		public bool IsMonthly()
		{
			// Case-sensitive substring match, so a Product of "WelraVex Monthly" counts but
			// "monthly" does not.
			return Product.Contains("Monthly");
		}

		public enum LicenseType
		{
			Trial,
			Professional,
			Express,
			Business,
			Team,
			Enterprise
		}
	}

	[Obfuscation(Exclude = false, Feature = "-rename")]
	public class KeyFileWrapper
	{
		/// <summary>
		/// Base64 of the license JSON; its decoded bytes are exactly what the signature covers.
		/// </summary>
		public string License { get; set; }
		/// <summary>
		/// Base64 of text that is itself base64, so reading the signature takes two decodes.
		/// </summary>
		public string Signature { get; set; }
		/// <summary>
		/// Only used to tell the user which program version is needed when Version is unsupported.
		/// </summary>
		public string MinVersion { get; set; }
		public string Version { get; set; }
	}

	internal static class KeyFileHandler
	{
		public static KeyFile ProcessKeyfile(string path)
		{
			// The whole file is one base64 string; invalid base64 makes the decoder throw
			// FormatException.
			var b64 = File.ReadAllText(path);
			var enc = new UTF8Encoding();
			var wrapperBytes = Convert.FromBase64String(b64);
			var kfw = DeserializeWrapper(enc.GetString(wrapperBytes));
			var license = Convert.FromBase64String(kfw.License);
			var signature = Convert.FromBase64String(kfw.Signature);
			// The signature field decodes to base64 text, and a second decode yields the raw
			// signature bytes.
			var decodedSignature = Convert.FromBase64String(enc.GetString(signature));
			// Verification runs on the raw license bytes before parsing, so content that fails the
			// check is never deserialized.
			if (Verify(license, decodedSignature))
			{
				var keyFile = JsonConvert.DeserializeObject<KeyFile>(enc.GetString(license));
				// The format check comes after verification, so the dates it inspects come from
				// signed data.
				if (!ValidateFormat(kfw, keyFile))
				{
					throw new FormatException("License key data does not conform to specified version format");
				}

				return keyFile;
			}
			return KeyFile.Error();
		}

		/// <summary>
		/// Versions that DeserializeWrapper accepts; ValidateFormat needs a matching case for each
		/// one.
		/// </summary>
		private static readonly string[] SUPPORTED_VERSIONS = new[]
		{
			"1.0",
			"1.1"
		};

		private static bool Verify(byte[] originalBytes, byte[] sigBytes)
		{
			var PublicKeyString = @"<RSAKeyValue><Modulus>r/T3KGoOeZLJOqSFzo4rnTnQu/XjUsm7i/QMAWYEZkhvMsh378P3n5YYKbX37sx5pZc8HF4f6AgqD67XMbXVMKGxJ9svNDBGH4emJNUxcW9xQnHUOzy1dsZdGZvLbNAQYiAZTyV4IgnLdXf6+F+055rIh7nUgUTWOvkh6/9UE0069Rjqi6xp/1eD26PbKBIdlNch3znxiSMu5W7f8kdIW3I0xa5wgkAqdOWZ/0e7P63NlahF2fFqARsxWfHKhzuwRySsVM5ZlP38N7l1uUhUhAbhxDE7LFYXs84wQfy34ux0lPA6vQKbQAUOD420A7emZkjroWk9m/palepXuLsZPgzNswKyYQPrRUWCWxmg1PhkDSPeVs69WD4fwN2LP9fyccANsTD4cTo2h0D+Wezsb3OfLjG0kyCaZmsrcI2heaMcwMTsus5KbiMJgk+l0ewC/QAbs+9Sxh+hQO5ZX2uq5AVXdp/MdB2eUiLdV8bRUpCaCl3EgwKs6GV5uQ5lmww3nKsCDAmRbPEvPGuAU2u1ybMZzN8gfSzfGnXgmNy0MwNi/309MYBaEB6dUvazEhaAIXRJx1eFruyFDueKlX43mTk8iTBt+P+3+W1kHdqKkbAaoXW8YJd7crbBHZzmrHF7+MXMywi3wn4Lap9sBoLSN6c6GVExqXvWpJIs8UmsqhE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
			var hash = SHA512.Create();
			var hashBytes = hash.ComputeHash(originalBytes);
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(4096))
			{
				rsa.FromXmlString(PublicKeyString);
				// Checks a PKCS#1 v1.5 signature over the SHA-512 digest, so the signer must use
				// that same hash.
				return rsa.VerifyHash(hashBytes, CryptoConfig.MapNameToOID("System.Security.Cryptography.SHA512CryptoServiceProvider"), sigBytes);
			}
		}

		private static bool ValidateFormat(KeyFileWrapper wrapper, KeyFile key)
		{
			// Example: a 1.1 wrapper whose license lacks SupportEndDate returns false here, and
			// ProcessKeyfile then throws FormatException.
			switch (wrapper.Version)
			{
				case "1.0":
				{
					//1.0 format has no end dates
					return key.EndDate is null && key.SupportEndDate is null;
				}
				case "1.1":
				{
					//1.1 format requires end dates
					return key.EndDate != null && key.SupportEndDate is not null;
				}
				default:
					// Reached only if a version is accepted by SUPPORTED_VERSIONS but has no case
					// above.
					throw new NotSupportedException($"This license key requires WelraVex {wrapper.MinVersion} or later.");
			}
		}

		private static KeyFileWrapper DeserializeWrapper(string json)
		{
			var jo = Newtonsoft.Json.Linq.JObject.Parse(json);
			// Checks Version against the supported list before full deserialization. Example:
			// Version "2.0" with MinVersion "5.0" throws NotSupportedException naming 5.0, while a
			// wrapper with neither field throws FormatException.
			if (jo["Version"] is not null && SUPPORTED_VERSIONS.Contains((string)jo["Version"]))
			{
				return JsonConvert.DeserializeObject<KeyFileWrapper>(json);
			}
			else if (jo["MinVersion"] is not null)
			{
				throw new NotSupportedException($"This license key requires WelraVex {(string)jo["MinVersion"]} or later");
			}
			else
			{
				throw new FormatException($"License key format not recognized");
			}
		}
	}
}
