/*
 * Builds a CORS policy for each request from the origin check in AdminHerkunftPolicy, and lets in
 * the request's own Origin only when that check finds it not foreign. Kassenwege use the stricter
 * check with the configured allowed, forbidden and own cashier hosts. All other routes use the
 * plain check. Headers and methods are always allowed.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using PrisaVan.Interfaces;

namespace PrisaVan.Middleware;

/// <summary>
/// CORS nach der Herkunftsschranke: freigegeben wird nur eine Origin, die fuer die angefragte Route
/// nicht fremd ist (AdminHerkunftPolicy).
/// </summary>
public class AdminHerkunftCorsPolicyProvider : ICorsPolicyProvider
{
    private readonly IConfigService _konfig;

    public AdminHerkunftCorsPolicyProvider(IConfigService konfig)
    {
        _konfig = konfig;
    }

    public Task<CorsPolicy?> GetPolicyAsync(HttpContext context, string? policyName)
    {
        var anfrage = context.Request;
        var origin = anfrage.Headers.Origin.ToString();
        // Beim Preflight zaehlt das Verb, das der Browser danach senden will.
        var methode = HttpMethods.IsOptions(anfrage.Method)
            && anfrage.Headers.AccessControlRequestMethod.Count > 0
                ? anfrage.Headers.AccessControlRequestMethod.ToString()
                : anfrage.Method;
        var host = anfrage.Headers.Host.ToString();
        var proto = anfrage.Headers["X-Forwarded-Proto"].ToString();

        bool fremd;
        // A preflight for POST /rest/printer/print resolves to POST here and takes the Kassenweg
        // branch. A bare OPTIONS request without the request-method header falls to the plain
        // check.
        if (AdminHerkunftPolicy.IstKassenwegMitHerkunftspruefung(anfrage.Path.Value, methode))
        {
            var konfig = _konfig.CurrentConfig;
            fremd = AdminHerkunftPolicy.IstFremdeKassenwegHerkunft(origin, null, host, proto, anfrage.Scheme,
                konfig.AgentAllowedHosts, konfig.AgentVerboteneHosts,
                AdminHerkunftPolicy.EigeneKassenHosts(konfig.TargetServerUrl, konfig.AgentCloudUrl));
        }
        else
        {
            fremd = AdminHerkunftPolicy.IstFremd(origin, null, host, proto, anfrage.Scheme);
        }

        var policy = new CorsPolicyBuilder().AllowAnyHeader().AllowAnyMethod();
        // A foreign or blank Origin leaves the policy with no origin, so the browser is not
        // allowed to read the response.
        if (!fremd && !string.IsNullOrWhiteSpace(origin))
        {
            policy.WithOrigins(origin);
        }
        return Task.FromResult<CorsPolicy?>(policy.Build());
    }
}
