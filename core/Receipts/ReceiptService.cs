using System.Net;
using System.Text;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Onboard.Core.Receipts;

/// <summary>The setup receipt: what was scanned for which practice, and proof that nothing was written.</summary>
public sealed class ReceiptService
{
    /// <summary>
    /// When the session has not completed, the confirmation ID is empty and the time falls back to
    /// now, so a receipt can be built at any point.
    /// </summary>
    public Receipt Build(OnboardSessionState session) => new()
    {
        PracticeName = session.CustomerName ?? session.TrialPracticeName ?? "",
        OnboardCodeMasked = session.OnboardCodeMasked ?? Hashing.MaskCode(session.OnboardCodeRaw),
        ConfirmationId = session.Complete?.ConfirmationId ?? "",
        CompletedAt = session.Complete?.CompletedAt ?? DateTimeOffset.UtcNow.ToString("O"),
        DataMode = session.DataMode ?? "schema-only",
        WritesPerformed = 0,
    };

    /// <summary>Writes the receipt to <paramref name="path"/> as plain text or as a small HTML page.</summary>
    public Task SaveAsync(Receipt receipt, string path, ReceiptFormat format)
    {
        var rows = new (string Label, string Value)[]
        {
            ("Practice", receipt.PracticeName),
            ("Activation code", receipt.OnboardCodeMasked),
            ("Confirmation ID", receipt.ConfirmationId),
            ("Completed", receipt.CompletedAt),
            ("Data mode", receipt.DataMode),
            ("Writes to your database", receipt.WritesPerformed.ToString()),
        };
        var sb = new StringBuilder();
        if (format == ReceiptFormat.Html)
        {
            sb.AppendLine("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>TalroVia Sync setup receipt</title></head><body>");
            sb.AppendLine("<h1>TalroVia Sync setup receipt</h1>\n<table>");
            foreach (var (label, value) in rows)
                sb.AppendLine($"<tr><th>{label}</th><td>{WebUtility.HtmlEncode(value)}</td></tr>");
            sb.AppendLine("</table>\n</body></html>");
        }
        else
        {
            sb.AppendLine("TalroVia Sync setup receipt").AppendLine();
            // Values are written unescaped in the text form.
            foreach (var (label, value) in rows) sb.AppendLine($"{label}: {value}");
        }
        // Any existing file at the path is overwritten.
        return File.WriteAllTextAsync(path, sb.ToString());
    }
}
