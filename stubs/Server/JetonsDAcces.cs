// Stand-in server (stubs/): issues and validates its bearer JWTs (HS256, claims sub, email, role).
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace RennoNo.StandIn;

public sealed class JetonsDAcces
{
    private readonly SymmetricSecurityKey cle;

    public JetonsDAcces(byte[] secret)
    {
        cle = new SymmetricSecurityKey(secret);
        Validation = new TokenValidationParameters
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            IssuerSigningKey = cle,
            ClockSkew = TimeSpan.Zero
        };
    }

    public TokenValidationParameters Validation { get; }

    /// <summary>Access token lifetime.</summary>
    public TimeSpan Duree { get; } = TimeSpan.FromMinutes(15);

    /// <summary>Signs an access token for the account; roles are space-separated in one claim.</summary>
    public string Emettre(string sub, string email, string roles)
    {
        var jeton = new JwtSecurityToken(
            claims: [new Claim("sub", sub), new Claim("email", email), new Claim("role", roles)],
            expires: DateTime.UtcNow + Duree,
            signingCredentials: new SigningCredentials(cle, SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(jeton);
    }
}
