using System;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public static class RSAFromPkcs8
    {
        /// <summary>
        /// 用 PEM 公钥（可带标记、\n 转义和换行）做 RSA PKCS#1 v1.5 加密，返回 Base64
        /// </summary>
        public static string encryptData(string data, string publicKey, string input_charset)
        {
            string base64 = publicKey.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "")
                .Replace("\\n", "").Replace("\\r", "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(ReadPublicKey(Convert.FromBase64String(base64)));
                return Convert.ToBase64String(rsa.Encrypt(Encoding.GetEncoding(input_charset).GetBytes(data), false));
            }
        }

        /// <summary>
        /// SubjectPublicKeyInfo：SEQUENCE { SEQUENCE { 算法 }, BIT STRING { SEQUENCE { 模数, 指数 } } }
        /// </summary>
        static RSAParameters ReadPublicKey(byte[] der)
        {
            int pos = 0;
            Expect(der, ref pos, 0x30);
            int algorithm = Expect(der, ref pos, 0x30);
            pos += algorithm;
            Expect(der, ref pos, 0x03);
            pos++; //未用位数
            Expect(der, ref pos, 0x30);
            return new RSAParameters { Modulus = Integer(der, ref pos), Exponent = Integer(der, ref pos) };
        }

        static byte[] Integer(byte[] der, ref int pos)
        {
            int length = Expect(der, ref pos, 0x02);
            int start = pos;
            pos += length;
            while (length > 1 && der[start] == 0)
            {
                start++;
                length--;
            }
            byte[] value = new byte[length];
            Array.Copy(der, start, value, 0, length);
            return value;
        }

        static int Expect(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new CryptographicException("Not an RSA public key.");
            return Length(der, ref pos);
        }

        static int Length(byte[] der, ref int pos)
        {
            int length = der[pos++];
            if (length < 0x80) return length;
            int count = length & 0x7F;
            length = 0;
            while (count-- > 0)
            {
                length = (length << 8) | der[pos++];
            }
            return length;
        }
    }
}
