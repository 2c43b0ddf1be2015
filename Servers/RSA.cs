/*
 * Encrypts strings with an RSA public key and decrypts them with a private key, each held as an
 * XML key string in a static field. Plaintext travels as UTF-16 bytes and ciphertext as Base64.
 * Each call builds its own RSACryptoServiceProvider, so calls share no provider state. Any
 * exception is written to the console and returned as an empty string.
 */
using System;
using System.Text;
using System.Security.Cryptography;


namespace SensorHub.Servers
{
    static class RSA
    {
        /// <summary>
        /// Only Encrypt loads this key, in the XML form that FromXmlString reads.
        /// </summary>
        private static string publicKey = "<RSAKeyValue><Modulus>lk05mM6GHuAhJp+NZXYqsMN10kPzexzRTP7DUwJQlzq8chHGqqcUzV4ndseN32eHMpXlj2PC0unIWekZp8rEcOOOU5QaTEu9NPfnZ8u5+qBecQwMCkpWJ0iXBwVvkgOAehLZtvnU3C1/Q/smFiw/w2RP25NKxDLbzkT6y5qA0AM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Only Decrypt reads this. It must hold the private parameters that match publicKey, or
        /// text from Encrypt cannot be recovered.
        /// </summary>
        private static string privateKey = "YOUR_RSA_PRIVATE_KEY_XML";

        /// <summary>
        /// RSA解密
        /// </summary>
        /// <param name="base64code"></param>
        /// <returns></returns>
        public static string Decrypt(string base64code)
        {
            try
            {
                // This must be the same UTF-16 encoding that Encrypt uses, or the recovered bytes
                // decode to different text.
                UnicodeEncoding ByteConverter = new UnicodeEncoding();

                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSA.FromXmlString(privateKey);

                byte[] DataToDecrypt = Convert.FromBase64String(base64code);

                // Passing false selects PKCS#1 v1.5 padding, the same padding Encrypt applies.
                byte[] DecryptedData = RSA.Decrypt(DataToDecrypt, false);

                return ByteConverter.GetString(DecryptedData);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // An empty string covers every failure, such as bad Base64 or a key mismatch, so
                // it cannot be told apart from an empty plaintext.
                return "";
            }
        }

        /// <summary>
        /// RSA加密
        /// </summary>
        /// <param name="toEncryptString"></param>
        /// <returns></returns>
        public static string Encrypt(string toEncryptString)
        {

            try
            {
                UnicodeEncoding ByteConverter = new UnicodeEncoding();
                // UTF-16 takes two bytes per character. With PKCS#1 v1.5 the byte limit is the
                // modulus length in bytes minus 11, so roughly half that many characters fit.
                byte[] toEncryptData = ByteConverter.GetBytes(toEncryptString);

                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSA.FromXmlString(publicKey);

                byte[] DataEncrypted = RSA.Encrypt(toEncryptData, false);
                string base64code = Convert.ToBase64String(DataEncrypted);
                return base64code;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return "";
            }
        }
    }
}
