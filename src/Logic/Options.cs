/*
 * Keeps static settings in a per-user registry key. Padding is stored as a Boolean string. The
 * license code is stored as binary bytes, which the getter decrypts with DES and decodes as UTF-16
 * text. Both license accessors swallow every exception, so a failed read yields null and a failed
 * write stores nothing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;

namespace CodePsy.Logic
{
	public class Options
	{
		private const string m_optionsPath = @"Software\Veldavia\CodePsy\Options";
		private const string m_padding = "Padding";
		private const string m_licenseCode = "LicenseCode";

		public static bool Padding
		{
			get
			{
				bool padded = false;
				RegistryKey options = Registry.CurrentUser.OpenSubKey(m_optionsPath);

				if(options != null)
				{
					// The setter writes "True" or "False". A missing value or any other value
					// reads as false.
					padded = (string) options.GetValue(m_padding) == "True";
					options.Close();
				}

				return padded;
			}

			set
			{
				// The key is opened for writing, or created when absent, before the value is set.
				RegistryKey options = Registry.CurrentUser.OpenSubKey(m_optionsPath, true);

				if(options == null)
				{
					options = Registry.CurrentUser.CreateSubKey(m_optionsPath);
				}

				options.SetValue(m_padding, value.ToString());
				options.Close();
			}
		}

		public static string LicenseCode
		{
			get
			{
				string licenseCode = null;

				try
				{
					byte[] encryptedCode = null;
					RegistryKey options = Registry.CurrentUser.OpenSubKey(m_optionsPath);

					if(options != null)
					{
						// The cast throws when the value is not binary, and the catch then returns
						// null.
						encryptedCode = (byte[]) options.GetValue(m_licenseCode);
						options.Close();
					}

					if(encryptedCode != null)
					{
						byte[] bytes1 = {0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80};
						byte[] bytes2 = {0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08};
						DESCryptoServiceProvider crypto = new DESCryptoServiceProvider();
						ICryptoTransform decrypt = crypto.CreateDecryptor(bytes1, bytes2);
						MemoryStream memorystream = new MemoryStream(encryptedCode, false);
						CryptoStream cryptoStream = new CryptoStream(memorystream, decrypt, CryptoStreamMode.Read);
						// UnicodeEncoding reads two bytes per character.
						licenseCode = new StreamReader(cryptoStream, new UnicodeEncoding()).ReadToEnd();
						cryptoStream.Close();
						memorystream.Close();
					}
				}
				catch(Exception)
				{
				}

				return licenseCode;
			}

			set
			{
				try
				{
					// The input is decimal numbers separated by dashes, so "12-200-7" becomes {12,
					// 200, 7}. The cast keeps only the low eight bits, so "300" becomes 44. A
					// non-numeric part throws, and nothing is written.
					string[] byteStrings = value.Split('-');
					byte[] bytes = new Byte[byteStrings.Length];

					for(int i=0; i<byteStrings.Length; i++)
					{
						bytes[i] = (byte) int.Parse(byteStrings[i]);
					}

					RegistryKey options = Registry.CurrentUser.OpenSubKey(m_optionsPath, true);

					if(options == null)
					{
						options = Registry.CurrentUser.CreateSubKey(m_optionsPath);
					}

					// The parsed bytes are stored exactly as given, and the getter treats them as
					// DES ciphertext.
					options.SetValue(m_licenseCode, bytes);
					options.Close();
				}
				catch(Exception)
				{
				}
			}
		}
	}
}
