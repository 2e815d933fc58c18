/*
 * Guards controller classes or actions with an X-Session-Key header. A missing header, or one that
 * matches no terminal in the database repository, sets a 401 result. Otherwise the matched
 * terminal is stored in the request's items.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using SmartCashBack.Common.Abstractions;
using SmartCashBack.Common.Models;

namespace SmartCashBackEvo.Filters;

/// <summary>
/// Attribute to validate session key in requests
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class SessionAuthAttribute : Attribute, IAsyncAuthorizationFilter
{
    private const string SessionKeyHeaderName = "X-Session-Key";

    public Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var request = context.HttpContext.Request;

        if (!request.Headers.TryGetValue(SessionKeyHeaderName, out var sessionKeyValue))
        {
            // Setting context.Result short-circuits the pipeline, so the guarded action never
            // runs.
            context.Result = new UnauthorizedResult();
            return Task.CompletedTask;
        }

        var databaseRepository = context.HttpContext.RequestServices.GetRequiredService<IDatabaseRepository>();
        Terminal? terminal = databaseRepository.GetTerminalBySessionKey(sessionKeyValue);
        if (terminal == null)
        {
            context.Result = new UnauthorizedResult();
            return Task.CompletedTask;
        }

        // With Result left unset, the request proceeds, and the terminal stays available under
        // this key.
        context.HttpContext.Items["Terminal"] = terminal;
        return Task.CompletedTask;
    }
}
