/*
 * Builds a MIME message from the SMTP settings, the recipient lists, the text body and the
 * existing attachment files, then sends it over one client connection. The steps run in a fixed
 * order: connect, authenticate only if a user is set, send, then disconnect.
 */
using System.IO;
using MailKit.Net.Smtp;
using MimeKit;

namespace BrineZo.Ui;

/// <summary>Sends a report attachment over SMTP (send side only).</summary>
public static class EmailService
{
    /// <summary>Build and send. Throws on any failure.</summary>
    public static async Task SendAsync(SmtpConfig cfg, string to, string? cc, string subject, string body,
                                       IEnumerable<string> attachments)
    {
        var msg = new MimeMessage();
        msg.From.Add(new MailboxAddress(string.IsNullOrWhiteSpace(cfg.FromName) ? cfg.FromEmail : cfg.FromName,
                                        cfg.FromEmail));
        foreach (var a in Split(to)) msg.To.Add(MailboxAddress.Parse(a));
        foreach (var a in Split(cc)) msg.Cc.Add(MailboxAddress.Parse(a));
        msg.Subject = subject ?? "";

        var builder = new BodyBuilder { TextBody = body ?? "" };
        // Blank or missing paths are skipped without any error.
        foreach (var f in attachments)
            if (!string.IsNullOrWhiteSpace(f) && File.Exists(f))
                await builder.Attachments.AddAsync(f);
        msg.Body = builder.ToMessageBody();

        // The setting is matched case-sensitively. Any other value, including null, gives
        // StartTls.
        var sec = cfg.Security switch
        {
            "SSL"  => MailKit.Security.SecureSocketOptions.SslOnConnect,
            "None" => MailKit.Security.SecureSocketOptions.None,
            _      => MailKit.Security.SecureSocketOptions.StartTls,
        };

        using var c = new SmtpClient();
        await c.ConnectAsync(cfg.Host.Trim(), cfg.Port, sec);
        if (!string.IsNullOrWhiteSpace(cfg.User))
            await c.AuthenticateAsync(cfg.User.Trim(), cfg.GetPassword());
        await c.SendAsync(msg);
        // Passing true makes the disconnect send QUIT to the server rather than just dropping the
        // socket.
        await c.DisconnectAsync(true);
    }

    private static IEnumerable<string> Split(string? s) =>
        (s ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
