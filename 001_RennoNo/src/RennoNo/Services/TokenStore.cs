/*
 * Keeps the refresh token in a file under the user's local application data folder so a login can
 * outlast the process. On Windows the bytes pass through DPAPI for the current user, elsewhere
 * through Xor, and loading applies the matching step for the same platform.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RennoNo.Services;

/// <summary>
/// Persists the refresh token on disk using Windows DPAPI (current user scope) where available.
/// Access tokens are intentionally never persisted — they're short-lived.
/// </summary>
public sealed partial class TokenStore
{
    private readonly string _filePath;

    public TokenStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RennoNo");
        // CreateDirectory does nothing when the folder already exists, so building several stores
        // is harmless.
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "refresh.dat");
    }

    public bool TryLoadRefreshToken(out string? token)
    {
        token = null;
        if (!File.Exists(_filePath)) return false;
        try
        {
            var enc = File.ReadAllBytes(_filePath);
            token = OperatingSystem.IsWindows()
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser))
                : Encoding.UTF8.GetString(Xor(enc));
            // A file that decodes to an empty string is treated as holding no token.
            return !string.IsNullOrEmpty(token);
        }
        catch
        {
            // Content that cannot be read or unprotected, such as a file written by another
            // Windows user, is reported as no token.
            return false;
        }
    }

    public void Save(string refreshToken)
    {
        var bytes = Encoding.UTF8.GetBytes(refreshToken);
        byte[] enc = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)
            : Xor(bytes);
        File.WriteAllBytes(_filePath, enc);
    }

    public void Clear()
    {
        try
        {
            // Delete errors are ignored, so clearing never throws.
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch { }
    }
}
