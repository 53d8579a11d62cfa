/*
 * Encrypts byte buffers into a stream and decrypts them back, either as text or as bytes, using
 * Rijndael. The key and IV are derived once in the constructor through Rfc2898DeriveBytes from
 * constant inputs, so every instance gets the same key and IV. Data written by one instance can
 * therefore be read by any other.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NLog;


namespace VD.Core.Common
{
	class EncryptionHelper
	{
		private SymmetricAlgorithm cryptoAlgorithm;
        private static Logger logger = LogManager.GetCurrentClassLogger();

		public EncryptionHelper()
		{
			cryptoAlgorithm = Rijndael.Create();

			byte[] salt = Encoding.Unicode.GetBytes("developer@mail.example");

            var derivator = new Rfc2898DeriveBytes("PLACEHOLDER_PASSWORD", salt);

			// The key is drawn before the IV from the same derivator, so swapping these lines
			// changes both values. With Rijndael's default 256-bit key and 128-bit block, this
			// takes 32 bytes and then 16.
			cryptoAlgorithm.Key = derivator.GetBytes(cryptoAlgorithm.KeySize/8);
			cryptoAlgorithm.IV = derivator.GetBytes(cryptoAlgorithm.BlockSize/8);
			cryptoAlgorithm.Padding = PaddingMode.ISO10126;

		}

		public void Encrypt(byte[] source, long sourceLength, Stream targetStream)
		{
            logger.Trace("Encrypting");

			var transform = cryptoAlgorithm.CreateEncryptor();

			// Disposing the CryptoStream also closes targetStream, so callers cannot write to it
			// afterwards.
			using (var cryptoStream = new CryptoStream(targetStream, transform, CryptoStreamMode.Write))
			{
				cryptoStream.Write(source, 0, (int)sourceLength);

				cryptoStream.FlushFinalBlock();
			}
		}

        public void Encrypt(byte[] source, Stream targetStream)
        {
            logger.Trace("Encrypting");
            Encrypt(source, source.Length, targetStream);
        }

		public string Decrypt(Stream sourceStream)
		{
            logger.Trace("Decrypting");
            var transform = cryptoAlgorithm.CreateDecryptor();
            string result;

			using (var srcStream = new CryptoStream(sourceStream, transform, CryptoStreamMode.Read))
			{
				using (var reader = new StreamReader(srcStream))
				{
					result = reader.ReadToEnd();
				}
			}

            return result; 
		}

        public byte[] Decrypt(byte[] encryptedData, int dataLength)
        {
            logger.Trace("Decrypting");
            var transform = cryptoAlgorithm.CreateDecryptor();
            var targetStream = new MemoryStream();

            using (CryptoStream cryptoStream = new CryptoStream(targetStream, transform, CryptoStreamMode.Write))
            {
                cryptoStream.Write(encryptedData, 0, dataLength);
                // Closing flushes the final block and strips the padding. MemoryStream.ToArray
                // still works after the stream is closed.
                cryptoStream.Close();
            }

            return targetStream.ToArray();

        }
	}
}
