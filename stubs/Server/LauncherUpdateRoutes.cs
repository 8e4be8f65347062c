// Stand-in server (stubs/): the launcher's own update, as the CDN publishes it. GET /v2/launcher-manifest.json
// (version, sha256, sizeBytes, releaseNotes, kind of the published executable), GET /v2/launcher-manifest.json.sig
// (envelope {"signatures":[{kid,alg:"RS256",sig}]} over the manifest's exact bytes, signed with this server's own
// RSA key) and GET /v2/RennoNo.exe (the published bytes). Tests publish through the LauncherPublication service.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace RennoNo.StandIn;

/// <summary>What the stand-in publishes as the current launcher.</summary>
public sealed class LauncherPublication
{
    private readonly RSA cle = RSA.Create(2048);

    public string Version { get; set; } = "0.0.0";
    public byte[] Executable { get; set; } = Encoding.UTF8.GetBytes("RennoNo 0.0.0");

    /// <summary>Key id in the signature envelope: base64url SHA-256 of the public key's modulus.</summary>
    public string Kid => Convert.ToBase64String(SHA256.HashData(cle.ExportParameters(false).Modulus!))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public byte[] Manifest() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        version = Version,
        sha256 = Convert.ToHexString(SHA256.HashData(Executable)),
        sizeBytes = Executable.LongLength,
        releaseNotes = $"RennoNo {Version}",
        kind = "launcher"
    });

    public byte[] Signature(byte[] manifest) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        signatures = new[]
        {
            new { kid = Kid, alg = "RS256", sig = Convert.ToBase64String(cle.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }
        }
    });
}

public sealed class LauncherUpdateRoutes : IRoutes
{
    public void AddServices(IServiceCollection services) => services.AddSingleton<LauncherPublication>();

    public void Map(WebApplication app)
    {
        app.MapGet("/v2/launcher-manifest.json", (LauncherPublication p) => Results.Bytes(p.Manifest(), "application/json"));
        app.MapGet("/v2/launcher-manifest.json.sig", (LauncherPublication p) => Results.Bytes(p.Signature(p.Manifest()), "application/json"));
        app.MapGet("/v2/RennoNo.exe", (LauncherPublication p) => Results.Bytes(p.Executable, "application/octet-stream"));
    }
}
