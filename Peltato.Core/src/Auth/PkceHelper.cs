/*
 * Builds a PKCE pair: a random verifier and its SHA-256 challenge, both in unpadded base64url.
 */
using System.Security.Cryptography;
using System.Text;

namespace Peltato.Core.Auth;

public static class PkceHelper
{
    public static (string Verifier, string Challenge) Create()
    {
        // 32 random bytes give a 43-character verifier once the trailing '=' is trimmed.
        var verifier  = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
