/*
 * Provides an admin-only API to read, save and test the SMTP email settings kept by the
 * repository. GET returns the stored settings with the password replaced by a fixed mask. POST
 * accepts settings back, and if the password equals that same mask it puts the stored password
 * back before saving, so a client can send the GET result back unchanged. The test endpoint sends
 * a fixed HTML message through the email service and maps the outcome to 200, 400 or 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SmartCashBack.Common.Abstractions;
using SmartCashBack.Common.Models;
using SmartCashBackEvo.Services;
using System;
using System.Threading.Tasks;

namespace SmartCashBackEvo.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Roles = "Admin")] // Только администраторы могут управлять настройками
    public class EmailSettingsController : ControllerBase
    {
        private readonly IDatabaseRepository _databaseRepository;
        private readonly IEmailService _emailService;
        private readonly ILogger<EmailSettingsController> _logger;

        public EmailSettingsController(IDatabaseRepository databaseRepository, IEmailService emailService, ILogger<EmailSettingsController> logger)
        {
            _databaseRepository = databaseRepository;
            _emailService = emailService;
            _logger = logger;
        }

        [HttpGet]
        public ActionResult<EmailSettings> GetSettings()
        {
            // The returned object has its password overwritten in place, so the real value never
            // reaches the response body.
            var settings = _databaseRepository.GetEmailSettings();
            if (settings == null)
            {
                return NotFound("Настройки email не найдены.");
            }
            // Скрываем пароль
            settings.SmtpPassword = "********";
            return settings;
        }

        [HttpPost]
        public IActionResult SaveSettings([FromBody] EmailSettings settings)
        {
            // Model validation runs before the repository is touched, and invalid bodies return
            // the validation errors as 400.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            try
            {
                // Если пароль не менялся, не перезаписываем его
                if (settings.SmtpPassword == "********")
                {
                    // The mask check must use exactly the string GET writes. If no settings are
                    // stored yet, nothing replaces it, and the literal mask is saved as the
                    // password.
                    var existing = _databaseRepository.GetEmailSettings();
                    if (existing != null)
                    {
                        settings.SmtpPassword = existing.SmtpPassword;
                    }
                }

                _databaseRepository.SaveEmailSettings(settings);
                _logger.LogInformation("Настройки email обновлены");
                return Ok();
            }
            catch (Exception ex)
            {
                // Any repository failure is logged with its exception and answered with a generic
                // 500 text, so callers never see the exception details.
                _logger.LogError(ex, "Ошибка при сохранении настроек email");
                return StatusCode(500, "Ошибка при сохранении настроек.");
            }
        }

        [HttpPost("test")]
        public async Task<IActionResult> TestSettings([FromBody] TestEmailRequest request)
        {
            // Null or empty addresses are rejected before any send is attempted. An address of
            // only whitespace passes this check.
            if (string.IsNullOrEmpty(request.Email))
                return BadRequest("Email не указан.");

            try
            {
                var success = await _emailService.SendEmailAsync(
                    request.Email,
                    "Тестовое письмо",
                    "<h2>Поздравляем!</h2><p>Настройки email настроены корректно.</p>",
                    isHtml: true
                );

                // A false result from the service means the send failed without throwing and gives
                // 400. A thrown exception is caught below and gives 500 with its message appended.
                return success ? Ok("Тестовое письмо отправлено успешно.") : BadRequest("Не удалось отправить тестовое письмо. Проверьте настройки.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при отправке тестового письма");
                return StatusCode(500, "Ошибка при отправке: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// This is the body of the test endpoint. Email defaults to empty, so a body without the field
    /// reaches the 400 check instead of a null.
    /// </summary>
    public class TestEmailRequest
    {
        public string Email { get; set; } = string.Empty;
    }
}
