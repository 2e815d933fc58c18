namespace SmartCashBack.Common.Models
{
    /// <summary>
    /// The SMTP server that outgoing mail is sent through; one set is stored.
    /// </summary>
    public class EmailSettings
    {
        public string? SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public bool EnableSsl { get; set; }
        public string? SmtpUsername { get; set; }
        public string? SmtpPassword { get; set; }
        public string? FromEmail { get; set; }
    }
}
