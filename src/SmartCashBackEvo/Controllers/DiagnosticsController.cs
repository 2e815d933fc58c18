using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SmartCashBackEvo.Controllers;

/// <summary>
/// Unlike the admin controller, this one carries no Authorize attribute, so its version endpoint
/// answers any caller the app's global policy lets through; the headers endpoint is for admins.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class DiagnosticsController : ControllerBase
{
    [HttpGet("version")]
    public IActionResult GetVersion()
    {
        return Ok(new
        {
            version = "2024-11-05-fix-https",
            buildDate = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            assemblyVersion = typeof(Program).Assembly.GetName().Version?.ToString(),
            environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
        });
    }

    [HttpGet("headers")]
    [Authorize(Roles = "Admin")]
    public IActionResult GetHeaders()
    {
        // Repeated headers are joined by StringValues.ToString into one comma-separated string per
        // key. The credentials in Cookie and Authorization are not echoed back.
        var headers = new Dictionary<string, string>();
        foreach (var header in Request.Headers)
        {
            if (header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ||
                header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                continue;
            headers[header.Key] = header.Value.ToString();
        }

        return Ok(new
        {
            allHeaders = headers,
            forwarded = new
            {
                forFor = Request.Headers["X-Forwarded-For"].ToString(),
                forProto = Request.Headers["X-Forwarded-Proto"].ToString(),
                forHost = Request.Headers["X-Forwarded-Host"].ToString()
            },
            request = new
            {
                scheme = Request.Scheme,
                host = Request.Host.ToString(),
                path = Request.Path.ToString(),
                isHttps = Request.IsHttps,
                protocol = Request.Protocol
            },
            connection = new
            {
                remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString(),
                localIp = HttpContext.Connection.LocalIpAddress?.ToString(),
                remotePort = HttpContext.Connection.RemotePort,
                localPort = HttpContext.Connection.LocalPort
            }
        });
    }
}
