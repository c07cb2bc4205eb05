/*
 * Encrypts and decrypts strings with Triple DES, holding both plaintext and ciphertext as strings.
 * Encrypt and Decrypt build a transform from the shared provider with the caller's key and vector,
 * then Transform streams the text's bytes through it and turns the output back into a string. Both
 * directions use the same byte mapping, which is what lets Decrypt read what Encrypt produced.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace QuaviBex
{
    public class Encryptor
    {
        private enum EncodingType
        {
            Unicode,
            ASCII,
            UTF8,
            Default
        }
        /// <summary>
        /// One provider is shared by all calls, and each call creates a fresh transform from it.
        /// </summary>
        private static SymmetricAlgorithm _cryptoService = new TripleDESCryptoServiceProvider();

        public static string Encrypt(string text, byte[] key, byte[] vector)
        {
            return Transform(text,
                             _cryptoService.CreateEncryptor(key, vector), (int) EncodingType.Default);
        }

        public static string Decrypt(string text, byte[] key, byte[] vector)
        {
            return Transform(text,
                             _cryptoService.CreateDecryptor(key, vector), (int) EncodingType.Default);
        }

        /// <summary>
        /// The output bytes are decoded with the same encoding that encodingType selects for the
        /// input.
        /// </summary>
        private static string Transform(string text, ICryptoTransform cryptoTransform, int encodingType=(int) EncodingType.Default)
        {
            // create the necessary streams.
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);

            // transform the bytes as requested
            byte[] bytes;
            // Unicode has no case of its own and falls to the default branch, which uses the same
            // UTF-16 encoding.
            switch (encodingType)
            {
                case (int) EncodingType.Default:
                    bytes = Encoding.GetEncoding(28591).GetBytes(text); // Latin-1: every cipher byte survives the string (Encoding.Default is UTF-8 under Mono)
                    break;
                case (int) EncodingType.ASCII:
                    bytes = Encoding.ASCII.GetBytes(text);
                    break;
                case (int) EncodingType.UTF8:
                    bytes = Encoding.UTF8.GetBytes(text);
                    break;
                default:
                    bytes = Encoding.Unicode.GetBytes(text);
                    break;
            }

            // Write the bytes into the crypto stream so that they are transformed.
            cryptoStream.Write(bytes, 0, bytes.Length);
            // FlushFinalBlock adds the padding when encrypting and removes it when decrypting;
            // without it the last block would be missing from the output.
            cryptoStream.FlushFinalBlock();

            // Read the result from the memory
            switch (encodingType)
            {
                case (int) EncodingType.Default:
                    return Encoding.GetEncoding(28591).GetString(memoryStream.ToArray());

                case (int) EncodingType.ASCII:
                    return Encoding.ASCII.GetString(memoryStream.ToArray());

                case (int) EncodingType.UTF8:
                    return Encoding.UTF8.GetString(memoryStream.ToArray());

                default:
                    return Encoding.Unicode.GetString(memoryStream.ToArray());
            }
        }
    }
}
