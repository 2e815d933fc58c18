/*
 * Identity user type that adds nothing to the inherited IdentityUser members.
 */
using Microsoft.AspNetCore.Identity;

namespace SmartCashBackEvo.Models;

public class ApplicationUser : IdentityUser
{
}
