/*
 * Exposes JSON endpoints under api/Account on top of ASP.NET Core Identity: an anonymous check for
 * whether any user holds the Admin role, a lookup of the signed-in user's email, name and roles,
 * password login, and password change. The two managers come in through the constructor and are
 * the only state. Login answers with a LoginResponse, returning 200 on success and 401 for every
 * other sign-in result. ChangePassword needs an authenticated caller and refreshes the sign-in
 * afterwards.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using SmartCashBackEvo.Models;

namespace SmartCashBackEvo.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AccountController : ControllerBase
{
    private readonly SignInManager<ApplicationUser> _signInManager;
    private readonly UserManager<ApplicationUser> _userManager;

    public AccountController(SignInManager<ApplicationUser> signInManager, UserManager<ApplicationUser> userManager)
    {
        _signInManager = signInManager;
        _userManager = userManager;
    }

    [HttpGet("HasAdmins")]
    [AllowAnonymous]
    public async Task<IActionResult> HasAdmins()
    {
        // The role name is matched as the literal "Admin". An empty result gives HasAdmins false,
        // so the reply only tells whether at least one such user exists.
        var admins = await _userManager.GetUsersInRoleAsync("Admin");
        return Ok(new
        {
            HasAdmins = admins.Any()
        });
    }

    [HttpGet("CurrentUser")]
    public async Task<IActionResult> GetCurrentUser()
    {
        // The user is resolved from the request's claims principal. With no signed-in user, or a
        // user that no longer loads, this yields null, which is answered with 401.
        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            return Unauthorized();
        }

        var roles = await _userManager.GetRolesAsync(user);
        return Ok(new
        {
            user.Email,
            user.UserName,
            Roles = roles
        });
    }

    [HttpPost("Login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        // Binding errors return 400 before any sign-in attempt, so malformed requests never count
        // toward the lockout.
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // Each wrong password adds to the lockout counter, so repeated failures lock the account
        // for a while and IsLockedOut is then true, even for the right password.
        var result = await _signInManager.PasswordSignInAsync(
            request.Email,
            request.Password,
            request.RememberMe,
            lockoutOnFailure: true);

        if (result.Succeeded)
        {
            return Ok(new LoginResponse
            {
                Succeeded = true,
                Message = "Login successful"
            });
        }

        // Checks run in order: success, then two-factor, then lockout. Any other failure, such as
        // an unknown email or a wrong password, gets the same generic message.
        if (result.RequiresTwoFactor)
        {
            return Unauthorized(new LoginResponse
            {
                Succeeded = false,
                Message = "Requires two-factor authentication",
                RequiresTwoFactor = true
            });
        }

        if (result.IsLockedOut)
        {
            return Unauthorized(new LoginResponse
            {
                Succeeded = false,
                Message = "User account locked out",
                IsLockedOut = true
            });
        }

        return Unauthorized(new LoginResponse
        {
            Succeeded = false,
            Message = "Invalid login attempt"
        });
    }

    [HttpPost("ChangePassword")]
    [Authorize]
    public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordRequest request)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        var user = await _userManager.GetUserAsync(User);
        if (user == null)
        {
            // Reached when the claims name no loadable user. GetUserId reads the id straight from
            // the claims, so an id can still appear in the message.
            return NotFound(new
            {
                Message = $"Unable to load user with ID '{_userManager.GetUserId(User)}'."
            });
        }

        var result = await _userManager.ChangePasswordAsync(user, request.CurrentPassword, request.NewPassword);
        if (!result.Succeeded)
        {
            foreach (var error in result.Errors)
            {
                // Identity errors go into ModelState under an empty key and are returned together
                // through its Values collection.
                ModelState.AddModelError(string.Empty, error.Description);
            }

            return BadRequest(new
            {
                Message = "Error changing password",
                Errors = ModelState.Values
            });
        }

        // Changing the password updates the user's security stamp, so the sign-in is reissued to
        // keep the caller's current session valid.
        await _signInManager.RefreshSignInAsync(user);

        return Ok(new { Message = "Password changed successfully" });
    }
}

public class LoginResponse
{
    public string? Message { get; set; }
    public bool Succeeded { get; set; }
    public bool RequiresTwoFactor { get; set; }
    public bool IsLockedOut { get; set; }
}
