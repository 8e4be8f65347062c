/*
 * Decides whether a link may be opened. The link must be non-empty and at most 2048 characters,
 * built only from a fixed set of ASCII characters, and an absolute URI accepted by
 * ExternalLinkLauncher.IsSafeHttpsUri. Its host must also match one entry of AllowedHosts. Small
 * age and consent checks on MajoriteDuCompte sit alongside.
 */
using RennoNo.Services;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Launcher.Core;

public static class UrlGuard
{
    public const int MaxUrlLength = 2048;

    public static bool IsAdult( MajoriteDuCompte majorite )
    {
        // Any value other than Mineur counts as adult.
        return majorite != MajoriteDuCompte.Mineur;
    }
    public static bool IsAdultWithConsent( MajoriteDuCompte majorite, bool consentement )
    {
        return consentement && IsAdult( majorite );
    }

    public static bool IsEitherValid( string? Lien, string? UrlMarketing )
    {
        // True if at least one of the two links passes IsValidUrl.
        return IsValidUrl( Lien ) || IsValidUrl( UrlMarketing );
    }

    /// <summary>
    /// Autorise seulement un site HTTPS déjà connu du launcher.
    /// </summary>
    public static bool IsValidUrl( [NotNullWhen( true )] string? Lien )
    {
        if( string.IsNullOrEmpty( Lien ) || Lien.Length > MaxUrlLength ) {
            return false;
        }

        // Characters are screened before parsing, so a space, a non-ASCII character, or a symbol
        // such as a quote, angle bracket or backslash rejects the whole link. Percent-encoded
        // forms still pass because % is allowed.
        foreach( char caractere in Lien ) {
            if( !IsAllowedUrlChar( caractere ) ) {
                return false;
            }
        }
        return Uri.TryCreate( Lien, UriKind.Absolute,
            out Uri? cible ) &&
            ExternalLinkLauncher.IsSafeHttpsUri( cible ) && IsBlockedHost( cible.Host );
    }

    public static bool IsBlockedHost( string? hote )
    {
      ExactHostMatch correspondance = new();
      if( string.IsNullOrEmpty( hote ) ) {
        return false;
      }

      // The host is lowercased and, when it starts with the prefix from the string table, loses
      // its first four characters before an exact ordinal comparison. As a result, an AllowedHosts
      // entry containing uppercase letters could never match.
      correspondance.Host = hote.ToLowerInvariant();
      if( correspondance.Host.StartsWith( Resources.StringTable.qa(),
          StringComparison.Ordinal ) ) {
        correspondance.Host = correspondance.Host[ 4.. ];
      }
      return Array.Exists( AllowedHosts, correspondance.Matches );
    }

    private static bool IsAllowedUrlChar( char caractere )
    {
      bool autorise;
      switch( caractere ) {
        case >= 'A' and <= 'Z':
        case >= 'a' and <= 'z':
        case >= '0' and <= '9':
        case '!':
        case '#':
        case '$':
        case '%':
        case '&':
        case '\'':
        case '(':
        case ')':
        case '*':
        case '+':
        case ',':
        case '-':
        case '.':
        case '/':
        case ':':
        case ';':
        case '=':
        case '?':
        case '@':
        case '[':
        case ']':
        case '_':
        case '~':
            autorise = true;
            break;

        default:
            autorise = false;
            break;
      }
      return autorise;
    }
    private static readonly string[] AllowedHosts =
      [ Resources.StringTable.qB(), Resources.StringTable.qb(), Resources.StringTable.qC() ];


    /// <summary>
    /// Holds the host as state, so that Matches can be passed to Array.Exists as the predicate.
    /// </summary>
    private sealed class ExactHostMatch
    {
      public string? Host;

      internal bool Matches( string autre )
      {
        return string.Equals( Host, autre,
          StringComparison.Ordinal );
      }
    }
}
