/*
 * Groups hashing, symmetric encryption and signed-token helpers built on
 * System.Security.Cryptography and the JWT library. Encrypt and Decrypt derive Triple DES key and
 * vector bytes from a secret string and pass them to Encryptor. EncodeBase64 and DecodeBase64 run
 * DES with 8-character key and IV strings and carry the ciphertext as Base64. JwtEncode and
 * JwtDecode sign and verify a token holding a single payload claim, using Secret as the default
 * key. The hash helpers return hex strings, lowercase for SHA-256 and uppercase for MD5.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;
using JWT;
using JWT.Builder;
using JWT.Serializers;

namespace QuaviBex
{
    public class Encryption
    {
        private const string defaultSecret = "YOUR_DEFAULT_SECRET_PLACEHOLDER_VALUE";
        private const string Secret =        "YOUR_SECRET_PLACEHOLDER_AT_LEAST_24_CHARS";


        /// <summary>
        /// The first 24 characters of Secret become the key bytes and the whole of Secret is passed
        /// as the vector. Decrypt must use the same pair to reverse the result.
        /// </summary>
        internal static string Encrypt(string text)
        {
            return Encryptor.Encrypt(text, Encoding.ASCII.GetBytes(Secret.Substring(0, 24)), Encoding.ASCII.GetBytes(Secret));
        }

        internal static string Decrypt(string text)
        {
            return Encryptor.Decrypt(text, Encoding.ASCII.GetBytes(Secret.Substring(0, 24)), Encoding.ASCII.GetBytes(Secret));
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters, two per
        /// byte via {0:x2}.
        /// </summary>
        public static string GetHash(string strData)
        {
            byte[] defaultBytes = Encoding.UTF8.GetBytes(strData);
            SHA256Managed sha = new SHA256Managed();
            String hash = "";
            Byte[] strHash = sha.ComputeHash(defaultBytes);
            foreach (Byte b in strHash)
            {
                hash += String.Format("{0:x2}", b);
            }
            return hash;
        }



        private enum EncodingType
        {
            Unicode,
            ASCII,
            UTF8,
            Default
        }

        #region Std new functions!

        /// <summary>
        /// Uses the class defaults B64KEY and IV, so the one-argument DecodeBase64 reverses it.
        /// </summary>
        public static string EncodeBase64(string text)
        {
            return EncodeBase64(text, B64KEY, IV);
        }

        /// <summary>
        /// Runs the same DES steps as the three-argument overload below, but with the class
        /// defaults. It returns null on any failure, such as text that is not Base64 or ciphertext
        /// made with another key, and logs the failure only when logErrors is true.
        /// </summary>
        public static string DecodeBase64(string text, bool logErrors = true)
        {
            try
            {
                // Pads on the left with spaces to 8 characters and keeps the first 8, matching
                // EncodeBase64 so that both sides derive the same key.
                string key = B64KEY.PadLeft(8).Substring(0, 8);
                string iv = IV.PadLeft(8).Substring(0, 8);

                SymmetricAlgorithm sa = DES.Create();
                ICryptoTransform ct = sa.CreateDecryptor(Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(iv));

                byte[] input = Convert.FromBase64String(text);
                byte[] output = ct.TransformFinalBlock(input, 0, input.Length);

                // Decoded as UTF-16 because EncodeBase64 encrypts Encoding.Unicode bytes.
                return Encoding.Unicode.GetString(output);
            }
            catch (Exception e)
            {
                if (logErrors)
                    Logger.Add(e, "DecodeBase64 " + e.GetType().Name + ": " + e.Message, logErrors, false);
                return null;
            }
        }

        #endregion


        #region SDK functions

        static string defaultB64Key = "email@email.com";
        static string defaultIVB64IV = "password";

        /// <summary>
        /// Static initializers run in textual order, so these must stay below the defaults they
        /// copy; placed above them, they would start as null.
        /// </summary>
        static string B64KEY = defaultB64Key;
        static string IV = defaultIVB64IV;

        /// <summary>
        /// Returns 32 uppercase hex characters, so its results differ in letter case from GetHash's
        /// lowercase output.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Signs with HMAC-SHA512 and stores the payload string as one claim named payload. No
        /// expiry claim is added here.
        /// </summary>
        internal static string JwtEncode(string payload, string secret=null)
        {
            if (secret == null)
                secret = Secret;

            var token = new JwtBuilder()
                  .WithAlgorithm(new JWT.Algorithms.HMACSHA512Algorithm())
                  .WithSecret(secret)
                  .AddClaim("payload", payload)
                  .Build();
            return token;
        }

        /// <summary>
        /// Catches every exception and returns either the payload or a message starting with "::: "
        /// that describes the failure, so callers must check for that prefix rather than catch
        /// exceptions.
        /// </summary>
        internal static string JwtDecode(string token, string secret = null)
        {
            if (secret == null)
                secret = Secret;

            try
            {
                IJsonSerializer serializer = new JsonNetSerializer();
                IDateTimeProvider provider = new UtcDateTimeProvider();
                IJwtValidator validator = new JwtValidator(serializer, provider);
                IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();
                IJwtDecoder decoder = new JwtDecoder(serializer, validator, urlEncoder, new JWT.Algorithms.HMACSHAAlgorithmFactory());

                // verify: true checks the signature against secret and, through the validator's
                // UTC clock, any time claims present such as exp. The payload member is then read
                // from the decoded JSON.
                var json = decoder.Decode(token, secret, verify: true);
                string payloadJson = JsonConvert.DeserializeObject<dynamic>(json).payload;
                return payloadJson;
            }
            catch (TokenExpiredException)
            {
                return "::: Token Expired";
            }
            catch (SignatureVerificationException)
            {
                return "::: Invalid Signature";
            }
            catch (InvalidTokenPartsException)
            {
                return "::: Invalid Format";
            }
            catch (JsonReaderException)
            {
                return "::: Invalid JWT";
            }
            catch (ArgumentException )
            {
                return "::: No Data";
            }
            catch (Exception e)
            {
                // The general catch comes last so that the specific messages above are chosen
                // first.
                return "::: Error reading JWT: " + e.Message;
            }
        }


        /// <summary>
        /// secret must be at least 24 characters long, or Substring throws
        /// ArgumentOutOfRangeException. Its first 24 characters form the key and the whole string
        /// the vector.
        /// </summary>
        public static string Encrypt(string text, string secret)
        {
            return Encryptor.Encrypt(text, Encoding.ASCII.GetBytes(secret.Substring(0, 24)), Encoding.ASCII.GetBytes(secret));
        }

        public static string Decrypt(string text, string secret)
        {
            return Encryptor.Decrypt(text, Encoding.ASCII.GetBytes(secret.Substring(0, 24)), Encoding.ASCII.GetBytes(secret));
        }

        public static string EncodeBase64(string text, string b64Key, string b64IV)
        {
            // A short key such as "abc" becomes five spaces followed by "abc", and a longer one
            // keeps its first 8 characters. This yields the 8-byte key and IV that DES takes, one
            // ASCII byte per character.
            b64Key = b64Key.PadLeft(8);
            b64IV = b64IV.PadLeft(8);

            b64Key = b64Key.Substring(0, 8);
            b64IV = b64IV.Substring(0, 8);
            
            byte[] keyBytes = Encoding.ASCII.GetBytes(b64Key);
            byte[] IVBytes = Encoding.ASCII.GetBytes(b64IV);

            SymmetricAlgorithm sa = DES.Create();
            ICryptoTransform ct = sa.CreateEncryptor(keyBytes, IVBytes);

            // Text is encrypted as UTF-16 bytes, and the cipher bytes are returned as Base64, so
            // the result is plain ASCII.
            byte[] input = Encoding.Unicode.GetBytes(text);
            byte[] output = ct.TransformFinalBlock(input, 0, input.Length);

            return Convert.ToBase64String(output);
        }


        /// <summary>
        /// Mirrors EncodeBase64 with an explicit key and IV. Failures return null and are written
        /// to the console rather than to Logger.
        /// </summary>
        public static string DecodeBase64(string text, string b64Key, string b64IV)
        {
            try
            {
                b64Key = b64Key.PadLeft(8);
                b64IV = b64IV.PadLeft(8);

                b64Key = b64Key.Substring(0, 8);
                b64IV = b64IV.Substring(0, 8);

                byte[] keyBytes = Encoding.ASCII.GetBytes(b64Key);
                byte[] IVBytes = Encoding.ASCII.GetBytes(b64IV);

                SymmetricAlgorithm sa = DES.Create();
                ICryptoTransform ct = sa.CreateDecryptor(keyBytes, IVBytes);

                byte[] input = Convert.FromBase64String(text);
                byte[] output = ct.TransformFinalBlock(input, 0, input.Length);

                return Encoding.Unicode.GetString(output);
            }
            catch (Exception e)
            {
                Console.WriteLine("EXCEPTION " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }


        #endregion
    }
}
