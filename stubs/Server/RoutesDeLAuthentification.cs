// Stand-in server (stubs/): the sign-in routes the launcher's AuthService calls — accounts, email
// verification, password reset, JWT access tokens with rotating refresh tokens, TOTP, account state,
// data export, deletion, faction and game tickets. Refusals answer {code, detail} with a 4xx status.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;

namespace RennoNo.StandIn;

public sealed class RoutesDeLAuthentification : IRoutes
{
    private readonly ComptesDuServeur comptes = new();

    public record Identifiants(string? Email, string? Password, string? TotpCode, string? RecoveryCode);
    public record Jeton(string? RefreshToken);
    public record CodeSaisi(string? Code);
    public record Courriel(string? Email);
    public record Reinitialisation(string? Token, string? NewPassword);
    public record MotDePasse(string? Password);

    public void AddServices(IServiceCollection services) => services.AddSingleton(comptes);

    public void Map(WebApplication app)
    {
        JetonsDAcces acces = app.Services.GetRequiredService<JetonsDAcces>();

        IResult Refus(int statut, string code, string? detail = null) =>
            Results.Json(new { code, detail }, statusCode: statut);

        IResult Session(ComptesDuServeur.Compte c, int? codesRestants = null) => Results.Ok(new
        {
            accessToken = acces.Emettre(c.Id.ToString(), c.Email, c.Roles),
            refreshToken = comptes.NouveauJetonDeRafraichissement(c),
            expiresIn = (int)acces.Duree.TotalSeconds,
            email = c.Email,
            codesDeSecoursRestants = codesRestants
        });

        ComptesDuServeur.Compte? Connecte(ClaimsPrincipal user) =>
            Guid.TryParse(user.FindFirst("sub")?.Value, out Guid id) ? comptes.ParId(id) : null;

        app.MapPost("/auth/register", (Identifiants d) =>
        {
            if (string.IsNullOrWhiteSpace(d.Email) || string.IsNullOrWhiteSpace(d.Password) || !d.Email.Contains('@'))
                return Refus(400, "invalid_request");
            lock (comptes.Verrou)
            {
                if (comptes.ParCourriel(d.Email) is { } existant)
                {
                    // An address already taken answers as if it were new, so nothing leaks.
                    if (!existant.Verifie) comptes.EnvoyerUnCodeDeVerification(existant);
                    return Results.Ok(new { status = existant.Verifie ? "active" : "pending_verification" });
                }
                comptes.Creer(d.Email.Trim(), d.Password);
            }
            return Results.Ok(new { status = "pending_verification" });
        });

        app.MapPost("/auth/verify-email", (CodeSaisi d) =>
            string.IsNullOrWhiteSpace(d.Code) || comptes.Verifier(d.Code) is null
                ? Refus(400, "invalid_code")
                : Results.NoContent());

        app.MapPost("/auth/login", (Identifiants d) =>
        {
            lock (comptes.Verrou)
            {
                var c = d.Email is null ? null : comptes.ParCourriel(d.Email.Trim());
                if (c is null || !ComptesDuServeur.MotDePasseJuste(c, d.Password))
                    return Refus(401, "invalid_credentials");
                if (!c.Verifie)
                    return Refus(403, "email_not_verified");
                if (!c.TotpActif)
                    return Session(c);
                if (!string.IsNullOrWhiteSpace(d.RecoveryCode))
                    return ComptesDuServeur.ConsommerUnCodeDeSecours(c, d.RecoveryCode)
                        ? Session(c, c.CodesDeSecours.Count)
                        : Refus(401, "recovery_code_invalid");
                if (string.IsNullOrWhiteSpace(d.TotpCode))
                    return Results.Ok(new { totpRequired = true });
                return ComptesDuServeur.CodeTotpJuste(c, d.TotpCode) ? Session(c) : Refus(401, "totp_invalid");
            }
        });

        app.MapPost("/auth/refresh", (Jeton d) =>
            d.RefreshToken is not null && comptes.RetirerJetonDeRafraichissement(d.RefreshToken) is { } c
                ? Session(c)
                : Refus(401, "invalid_refresh_token"));

        app.MapPost("/auth/revoke", (Jeton d) =>
        {
            if (d.RefreshToken is not null) comptes.RetirerJetonDeRafraichissement(d.RefreshToken);
            return Results.NoContent();
        });

        app.MapPost("/auth/password/forgot", (Courriel d) =>
        {
            if (d.Email is not null && comptes.ParCourriel(d.Email.Trim()) is { } c)
                comptes.EnvoyerUnJetonDeReinitialisation(c);
            return Results.Accepted();
        });

        app.MapPost("/auth/password/reset", (Reinitialisation d) =>
        {
            if (string.IsNullOrWhiteSpace(d.NewPassword)) return Refus(400, "invalid_request");
            if (d.Token is null || comptes.ConsommerJetonDeReinitialisation(d.Token) is not { } c)
                return Refus(400, "invalid_reset_token");
            lock (comptes.Verrou) ComptesDuServeur.PoserLeMotDePasse(c, d.NewPassword);
            comptes.OublierLesJetons(c);
            return Results.NoContent();
        });

        RouteGroupBuilder compte = app.MapGroup("/auth").RequireAuthorization();

        compte.MapPost("/totp/enroll", (ClaimsPrincipal user) =>
        {
            if (Connecte(user) is not { } c) return Results.Unauthorized();
            lock (comptes.Verrou)
            {
                if (c.TotpActif) return Refus(409, "totp_already_enabled");
                c.SecretTotp = Base32Encoding.ToString(RandomNumberGenerator.GetBytes(20));
            }
            string uri = $"otpauth://totp/RennoNo:{Uri.EscapeDataString(c.Email)}?secret={c.SecretTotp}&issuer=RennoNo";
            return Results.Ok(new { provisioningUri = uri });
        });

        compte.MapPost("/totp/confirm", (ClaimsPrincipal user, CodeSaisi d) =>
        {
            if (Connecte(user) is not { } c) return Results.Unauthorized();
            lock (comptes.Verrou)
            {
                if (!ComptesDuServeur.CodeTotpJuste(c, d.Code)) return Refus(400, "totp_invalid");
                c.TotpActif = true;
                return Results.Ok(new { codes = ComptesDuServeur.NouveauxCodesDeSecours(c) });
            }
        });

        compte.MapPost("/totp/recovery-codes", (ClaimsPrincipal user, CodeSaisi d) =>
        {
            if (Connecte(user) is not { } c) return Results.Unauthorized();
            lock (comptes.Verrou)
            {
                if (!c.TotpActif) return Refus(400, "totp_not_enabled");
                if (!ComptesDuServeur.CodeTotpJuste(c, d.Code)) return Refus(400, "totp_invalid");
                return Results.Ok(new { codes = ComptesDuServeur.NouveauxCodesDeSecours(c) });
            }
        });

        compte.MapPost("/totp/disable", (ClaimsPrincipal user, MotDePasse d) =>
        {
            if (Connecte(user) is not { } c) return Results.Unauthorized();
            lock (comptes.Verrou)
            {
                if (!ComptesDuServeur.MotDePasseJuste(c, d.Password)) return Refus(403, "invalid_password");
                c.TotpActif = false;
                c.SecretTotp = null;
                c.CodesDeSecours.Clear();
            }
            return Results.NoContent();
        });

        compte.MapGet("/account", (ClaimsPrincipal user) => Connecte(user) is not { } c
            ? Results.Unauthorized()
            : Results.Ok(new
            {
                email = c.Email,
                twoFactorEnabled = c.TotpActif,
                codesDeSecoursRestants = c.TotpActif ? c.CodesDeSecours.Count : (int?)null,
                faction = c.Faction,
                majorite = c.Majorite,
                discordLie = c.DiscordLie
            }));

        compte.MapGet("/account/export", (ClaimsPrincipal user) => Connecte(user) is not { } c
            ? Results.Unauthorized()
            : Results.Text(JsonSerializer.Serialize(new
            {
                id = c.Id,
                email = c.Email,
                roles = c.Roles,
                creeLe = c.Cree,
                twoFactorEnabled = c.TotpActif,
                faction = c.Faction,
                majorite = c.Majorite
            }), "application/json"));

        compte.MapPost("/account/delete", (ClaimsPrincipal user, MotDePasse d) =>
        {
            if (Connecte(user) is not { } c) return Results.Unauthorized();
            if (!ComptesDuServeur.MotDePasseJuste(c, d.Password)) return Refus(403, "invalid_password");
            comptes.Effacer(c);
            return Results.NoContent();
        });

        compte.MapGet("/faction", (ClaimsPrincipal user) => Connecte(user) is not { } c
            ? Results.Unauthorized()
            : Results.Ok(new { faction = c.Faction }));

        compte.MapPost("/ticket", (ClaimsPrincipal user) => Connecte(user) is null
            ? Results.Unauthorized()
            : Results.Ok(new { ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) }));
    }
}
