namespace SmartCashBackEvo.Services;

public interface IEmailService
{
    /// <summary>True once the message is sent; false when it cannot be sent.</summary>
    Task<bool> SendEmailAsync(string to, string subject, string body, bool isHtml);
}
