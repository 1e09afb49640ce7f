/*
 * Encrypts strings to Base64 and decrypts them back with AES, keyed by a password and salt read
 * from the string table when the class is first used. Both methods build the same key and IV the
 * same way, so only text produced by Encrypt_AES with the same password and salt can be read by
 * Decrypt_AES.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Strings;

namespace Common
{
	public static  class Aes
	{
		private static string saltText;
		private static string passwordText;
		public static string Encrypt_AES(string input)
		{
			byte[] inputBytes = Encoding.UTF8.GetBytes(input);
			byte[] saltBytes = Encoding.UTF8.GetBytes(saltText);
			AesManaged aesManaged = new AesManaged();
			// Key and IV are both taken from this one PBKDF2 stream, the key first and then the
			// IV, so swapping the two calls would yield different values and make existing
			// ciphertext unreadable.
			Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(passwordText, saltBytes);
			aesManaged.BlockSize = aesManaged.LegalBlockSizes[0].MaxSize;
			// For AesManaged this picks a 128-bit block and a 256-bit key, so the stream gives 32
			// key bytes and then 16 IV bytes.
			aesManaged.KeySize = aesManaged.LegalKeySizes[0].MaxSize;
			aesManaged.Key = rfc2898DeriveBytes.GetBytes(aesManaged.KeySize / 8);
			aesManaged.IV = rfc2898DeriveBytes.GetBytes(aesManaged.BlockSize / 8);
			ICryptoTransform transform = aesManaged.CreateEncryptor();
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream stream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			stream.Write(inputBytes, 0, inputBytes.Length);
			stream.Close();
			return Convert.ToBase64String(memoryStream.ToArray());
		}

		public static string Decrypt_AES(string input)
		{
			// Input of ten characters or fewer is never decrypted and yields an empty string.
			if (input.Length <= 10)
			{
				return "";
			}
			byte[] inputBytes = Convert.FromBase64String(input);
			byte[] saltBytes = Encoding.UTF8.GetBytes(saltText);
			AesManaged aesManaged = new AesManaged();
			Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(passwordText, saltBytes);
			aesManaged.BlockSize = aesManaged.LegalBlockSizes[0].MaxSize;
			aesManaged.KeySize = aesManaged.LegalKeySizes[0].MaxSize;
			aesManaged.Key = rfc2898DeriveBytes.GetBytes(aesManaged.KeySize / 8);
			aesManaged.IV = rfc2898DeriveBytes.GetBytes(aesManaged.BlockSize / 8);
			ICryptoTransform transform = aesManaged.CreateDecryptor();
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			cryptoStream.Write(inputBytes, 0, inputBytes.Length);
			cryptoStream.Close();
			byte[] outputBytes = memoryStream.ToArray();
			return Encoding.UTF8.GetString(outputBytes, 0, outputBytes.Length);
		}

		/// <summary>
		/// Runs once before the first call to either method, so both always see the same salt and
		/// password.
		/// </summary>
		static Aes()
		{
			saltText = StringTable.Get(0);
			passwordText = StringTable.Get(26);
		}
	}
}
