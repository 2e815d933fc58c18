using System.Net;
using System.Net.Mail;
using SmartCashBack.Common.Abstractions;

namespace SmartCashBackEvo.Services;

/// <summary>
/// Sends mail through the SMTP server of the stored EmailSettings, read anew at each send. SMTP
/// failures are not caught: they reach the caller.
/// </summary>
public class EmailService : IEmailService
{
    private readonly IDatabaseRepository _databaseRepository;

    public EmailService(IDatabaseRepository databaseRepository)
    {
        _databaseRepository = databaseRepository;
    }

    public async Task<bool> SendEmailAsync(string to, string subject, string body, bool isHtml)
    {
        var settings = _databaseRepository.GetEmailSettings();
        if (settings == null)
            return false;

        using var client = new SmtpClient(settings.SmtpServer, settings.SmtpPort) { EnableSsl = settings.EnableSsl };
        if (!string.IsNullOrEmpty(settings.SmtpUsername))
            client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);

        using var message = new MailMessage(settings.FromEmail!, to, subject, body) { IsBodyHtml = isHtml };
        await client.SendMailAsync(message);
        return true;
    }
}
