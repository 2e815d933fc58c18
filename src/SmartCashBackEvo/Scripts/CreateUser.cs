using Microsoft.AspNetCore.Identity;
using SmartCashBackEvo.Models;

namespace SmartCashBackEvo.Scripts;

/// <summary>
/// The create-user verb: gives a user, signing in with the email as user name, a role; the role and
/// the user (email confirmed) are created where missing.
/// </summary>
public static class CreateUser
{
    /// <returns>0 when done; 1 when Identity refused, with its errors printed.</returns>
    public static async Task<int> Run(IServiceProvider services, string email, string password, string role)
    {
        var roleManager = services.GetRequiredService<RoleManager<IdentityRole>>();
        var userManager = services.GetRequiredService<UserManager<ApplicationUser>>();

        if (!await roleManager.RoleExistsAsync(role) &&
            !Report(await roleManager.CreateAsync(new IdentityRole(role)), $"Created role {role}"))
            return 1;

        var user = await userManager.FindByNameAsync(email);
        if (user == null)
        {
            user = new ApplicationUser { UserName = email, Email = email, EmailConfirmed = true };
            if (!Report(await userManager.CreateAsync(user, password), $"Created user {email}"))
                return 1;
        }
        else
        {
            Console.WriteLine($"User {email} exists");
        }

        if (await userManager.IsInRoleAsync(user, role))
        {
            Console.WriteLine($"{email} already holds {role}");
            return 0;
        }
        return Report(await userManager.AddToRoleAsync(user, role), $"Added {email} to {role}") ? 0 : 1;
    }

    private static bool Report(IdentityResult result, string done)
    {
        if (result.Succeeded)
            Console.WriteLine(done);
        foreach (var error in result.Errors)
            Console.Error.WriteLine(error.Description);
        return result.Succeeded;
    }
}
