/*
 * Small string helpers: masking a code for display, and lowercase hex SHA-256 digests of bytes,
 * UTF-8 text or a file.
 */
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Onboard.Core.Util;

public static class Hashing
{
    /// <summary>
    /// Shows only the first group of a code, e.g. "ABCD-EFGH-IJKL" becomes "ABCD-****-****".
    /// </summary>
    public static string MaskCode(string? code)
    {
        // Any character that is not a letter or digit, such as a dash, is dropped and letters are
        // upper-cased before regrouping. For example, "abcd efgh" becomes "ABCD-****". A null or
        // empty code gives an empty string.
        var raw = new string((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        var sb = new StringBuilder();
        for (var i = 0; i < raw.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(i < 4 ? raw[i] : '*');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Produces 64 lowercase hex characters. The update code compares these against manifest hashes
    /// case-insensitively.
    /// </summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));

    public static string Sha256File(string path)
    {
        // The file is streamed into the hash rather than loaded into memory whole.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
