namespace TalroVia.Onboard.Core.Util;

/// <summary>
/// Preview codes (those starting with DEMO) walk the whole flow against the product's own mock
/// services instead of the server.
/// </summary>
public static class PreviewCodes
{
    public const string Prefix = "DEMO";

    public static bool IsPreview(string? code) =>
        new string((code ?? "").Where(char.IsLetterOrDigit).ToArray())
            .StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
}
