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
			byte[] bytes = Encoding.UTF8.GetBytes(input);
			byte[] bytes2 = Encoding.UTF8.GetBytes(saltText);
			AesManaged aesManaged = new AesManaged();
			Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(passwordText, bytes2);
			aesManaged.BlockSize = aesManaged.LegalBlockSizes[0].MaxSize;
			aesManaged.KeySize = aesManaged.LegalKeySizes[0].MaxSize;
			aesManaged.Key = rfc2898DeriveBytes.GetBytes(aesManaged.KeySize / 8);
			aesManaged.IV = rfc2898DeriveBytes.GetBytes(aesManaged.BlockSize / 8);
			ICryptoTransform transform = aesManaged.CreateEncryptor();
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream stream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			stream.Write(bytes, 0, bytes.Length);
			stream.Close();
			string result = Convert.ToBase64String(memoryStream.ToArray());
			return result;
		}

		public static string Decrypt_AES(string input)
		{
			if (input.Length <= 10)
			{
				return "";
			}
			byte[] array = Convert.FromBase64String(input);
			byte[] bytes = Encoding.UTF8.GetBytes(saltText);
			AesManaged aesManaged = new AesManaged();
			Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(passwordText, bytes);
			aesManaged.BlockSize = aesManaged.LegalBlockSizes[0].MaxSize;
			aesManaged.KeySize = aesManaged.LegalKeySizes[0].MaxSize;
			aesManaged.Key = rfc2898DeriveBytes.GetBytes(aesManaged.KeySize / 8);
			aesManaged.IV = rfc2898DeriveBytes.GetBytes(aesManaged.BlockSize / 8);
			ICryptoTransform transform = aesManaged.CreateDecryptor();
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			cryptoStream.Write(array, 0, array.Length);
			cryptoStream.Close();
			byte[] array2 = memoryStream.ToArray();
			string result = Encoding.UTF8.GetString(array2, 0, array2.Length);
			return result;
		}

		static Aes()
		{
			saltText = StringTable.Get(0);
			passwordText = StringTable.Get(26);
		}
	}
}
