using System.Text;
using Org.BouncyCastle.Security;

namespace CyreTro.Tidal
{
    internal static class EncryptionHelpers
    {
        /// <summary>
        /// The unreserved characters of RFC 3986, all ASCII, as a PKCE code verifier allows.
        /// </summary>
        private const string kCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

        public static string GenerateRandomString(int aLength, SecureRandom aRandom)
        {
            var result = new StringBuilder(aLength);
            for (int i = 0; i < aLength; i++)
            {
                result.Append(kCharacters[aRandom.Next(kCharacters.Length)]);
            }
            return result.ToString();
        }
    }
}
