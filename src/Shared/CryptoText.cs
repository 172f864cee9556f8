using System.Security.Cryptography;
using System.Text;

namespace Wallpaper.Shared;

public static class CryptoText
{
    /// <summary>SHA-256 of the UTF-8 bytes of the text, as lowercase hex.</summary>
    public static string Sha256Hex(string value)
    {
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>SHA-256 of the rest of the stream, as lowercase hex.</summary>
    public static string Sha256Hex(Stream stream)
    {
        using var sha = SHA256.Create();
        return ToHex(sha.ComputeHash(stream));
    }

    private static string ToHex(byte[] hash)
    {
        var builder = new StringBuilder(hash.Length * 2);
        foreach (var value in hash)
        {
            builder.Append(value.ToString("x2"));
        }

        return builder.ToString();
    }
}
