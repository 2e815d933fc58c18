/*
 * Request bodies for signing in and changing a password; the empty-string defaults mean an omitted
 * field binds as "" rather than null.
 */
namespace SmartCashBackEvo.Models;

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool RememberMe { get; set; }
}

public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}
