/*
 * Encrypts text reversibly with AES. The output is the Base64 form of a random IV followed by the
 * ciphertext, with the IV written unencrypted. Decryption splits the IV off again and decrypts the
 * rest with the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Fenvito.Security.Basis
{
	/// <summary>
	/// Umkehrbare Verschlüsselung von Texten (AES mit festem Schlüssel, zufälligem IV vor den Daten),
	/// z. B. für Passwörter in der Registry.
	/// </summary>
	public static class PublicCryptoClass
	{
		/// <summary>
		/// Computed once per process; a SHA-256 hash has 32 bytes, so AES runs with a 256-bit key.
		/// </summary>
		private static readonly byte[] schluessel = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Valnefen FENVITO PublicCryptoClass"));

		public static string EncryptStringBase64(string Text)
		{
			using (Aes aes = Aes.Create())
			using (MemoryStream ziel = new MemoryStream())
			{
				aes.Key = schluessel;
				ziel.Write(aes.IV, 0, aes.IV.Length);
				using (CryptoStream crypto = new CryptoStream(ziel, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					byte[] daten = Encoding.UTF8.GetBytes(Text ?? "");
					crypto.Write(daten, 0, daten.Length);
				}
				// The CryptoStream has been disposed at this point, which writes the final padded
				// block into ziel before ToArray reads it.
				return Convert.ToBase64String(ziel.ToArray());
			}
		}

		public static string DecryptStringBase64(string Text)
		{
			byte[] daten = Convert.FromBase64String(Text);
			using (Aes aes = Aes.Create())
			{
				// BlockSize is 128 bits, so the first 16 bytes are the IV.
				byte[] iv = new byte[aes.BlockSize / 8];
				Array.Copy(daten, iv, iv.Length);
				using (ICryptoTransform entschluesseln = aes.CreateDecryptor(schluessel, iv))
				{
					return Encoding.UTF8.GetString(entschluesseln.TransformFinalBlock(daten, iv.Length, daten.Length - iv.Length));
				}
			}
		}
	}
}
