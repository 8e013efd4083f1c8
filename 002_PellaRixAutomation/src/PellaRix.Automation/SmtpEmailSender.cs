/*
 * Sends an event's mail. Settings come from the preferences on every call, and the message is
 * built with MimeKit with the given files attached. MailKit delivers it over SMTP, logging in only
 * when a user is set, with the password taken from the secret store.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using PellaRix.Platform;

namespace PellaRix.Automation;

/// <summary>Envía el correo de un evento.</summary>
public interface IEmailSender
{
    Task SendAsync(string subject, string body, IReadOnlyList<string> attachments, CancellationToken cancellationToken = default);
}

/// <summary>
/// Envía por SMTP con los <see cref="SmtpSettings"/> de las preferencias y la contraseña del almacén de
/// secretos (<see cref="SmtpSettings.SecretKey"/>).
/// </summary>
public sealed class SmtpEmailSender(IPreferenceStore preferences, ISecretStore secrets) : IEmailSender
{
    public async Task SendAsync(string subject, string body, IReadOnlyList<string> attachments, CancellationToken cancellationToken = default)
    {
        // Loaded and checked on each send, so bad settings throw before any message is built or
        // any connection opened.
        var settings = SmtpSettings.Load(preferences);
        var problems = settings.Validate();
        if (problems.Count > 0)
        {
            throw new InvalidOperationException("El correo no está configurado: " + string.Join(" ", problems));
        }

        var message = new MimeMessage { Subject = subject };
        message.From.Add(new MailboxAddress(settings.FromName, settings.From));
        message.To.AddRange(settings.Recipients.Select(MailboxAddress.Parse));
        var content = new BodyBuilder { TextBody = body };
        foreach (var attachment in attachments)
        {
            await content.Attachments.AddAsync(attachment, cancellationToken).ConfigureAwait(false);
        }

        message.Body = content.ToMessageBody();

        // The timeout is in milliseconds, so 30 seconds gives 30000.
        using var client = new SmtpClient { Timeout = settings.TimeoutSeconds * 1000 };
        // Any security value other than None or SslOnConnect maps to STARTTLS, including StartTls
        // itself.
        await client.ConnectAsync(settings.Host, settings.Port, settings.Security switch
        {
            SmtpSecurity.None => SecureSocketOptions.None,
            SmtpSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
            _ => SecureSocketOptions.StartTls,
        }, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(settings.User))
        {
            // A user with no stored password logs in with an empty one.
            await client.AuthenticateAsync(settings.User, secrets.Read(SmtpSettings.SecretKey) ?? string.Empty, cancellationToken).ConfigureAwait(false);
        }

        await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await client.DisconnectAsync(quit: true, cancellationToken).ConfigureAwait(false);
    }
}
