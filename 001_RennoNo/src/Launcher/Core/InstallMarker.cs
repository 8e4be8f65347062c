/*
 * Reads and writes a small JSON marker file at the root of a game folder; the file carries a
 * format version, a kind string and an installation Guid. ReadMarkerId returns the Guid only when
 * every field checks out, and returns null in every other case, including I/O and parse errors.
 * WriteMarker creates the file only if none exists, while WriteMarkerAtomic replaces one through a
 * temporary file. Both build the same payload with BuildMarkerJson, flush it to disk and then set
 * the Hidden attribute.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// Contrat minimal entre ce launcher et un dossier Afterlife.
/// </summary>
public static class InstallMarker
{
  public const string MarkerFileName = "afterlife-install.json";
  public const string MarkerKind =
    "afterlife-horizon-online.dossier-du-jeu";

  public const int FormatVersion = 1;
  /// <summary>
  /// Upper bound in bytes (4 × 1024 = 4096) on a marker file that ReadMarkerId will parse.
  /// </summary>
  public const int MaxMarkerSize = 4 * 1024;

  private const string MarkerWarning =
    "Dossier créé par le launcher d'Afterlife Horizon Online : " +
    "ne supprime pas ce fichier. / " +
    "Created by the Afterlife Horizon Online launcher: do not " +
    "delete this file.";

  /// <summary>
  /// Lit l'identité et refuse un fichier lié, trop grand ou mal formé.
  /// </summary>
  public static Guid? ReadMarkerId( string dossier )
  {
    try {
      FileInfo fichier = new( Path.Combine( dossier,
        Resources.StringTable.kx() ) );
      // A missing file, a symbolic link, or a file over 4096 bytes is rejected before any read, so
      // a link cannot send the reader to another file.
      if( !fichier.Exists || fichier.LinkTarget is not null
        || fichier.Length > MaxMarkerSize ) {
        return null;
      }
      byte[] contenu = File.ReadAllBytes( fichier.FullName );
      using( JsonDocument document = JsonDocument.Parse( contenu ) ) {
        JsonElement racine = document.RootElement;
        // Each test short-circuits to null. The root must be an object. The format property must
        // be a number that fits in an int and equals 1. The kind property must be a string equal,
        // ordinally, to the expected kind. The id property must be a string in the exact Guid
        // format used when writing, and not Guid.Empty.
        return
          racine.ValueKind != JsonValueKind.Object
          || !racine.TryGetProperty( Resources.StringTable.StringSlot1077(),
            out JsonElement format )
          || format.ValueKind != JsonValueKind.Number
          || !format.TryGetInt32( out int version )
          || version != FormatVersion
          || !racine.TryGetProperty(
            Resources.StringTable.qc(), out JsonElement nature )
          || nature.ValueKind != JsonValueKind.String
          || !string.Equals( nature.GetString(),
            Resources.StringTable.qD(), StringComparison.Ordinal )
          || !racine.TryGetProperty(
            Resources.StringTable.StringSlot814(), out JsonElement identite )
          || identite.ValueKind != JsonValueKind.String
          || !Guid.TryParseExact( identite.GetString(),
            Resources.StringTable.MD(),
            out Guid identifiant )
          || identifiant == Guid.Empty
            ? null
            : identifiant;
      }
    } catch( Exception erreur ) when( erreur is IOException
      or UnauthorizedAccessException
      or JsonException ) {
      // Only I/O, access and JSON errors become null; any other exception reaches the caller.
      return null;
    }
  }

  /// <summary>
  /// Persiste l'empreinte et force son écriture sur le disque.
  /// </summary>
  /// <param name="dossier">Racine du dossier du jeu.</param>
  /// <param name="identifiant">Identité d'installation.</param>
  /// <param name="creation">Instant exact de première initialisation.</param>
  public static void WriteMarker( string dossier, Guid identifiant,
    DateTimeOffset creation )
  {
    string cible = Path.Combine( dossier,
      Resources.StringTable.kx() );
    // FileMode.CreateNew throws IOException when the marker already exists, so this method never
    // overwrites one; replacing a marker goes through WriteMarkerAtomic.
    using( FileStream flux = new( cible, FileMode.CreateNew,
        FileAccess.Write, FileShare.None ) ) {
      byte[] donnees = BuildMarkerJson( identifiant, creation );
      flux.Write( donnees, 0, donnees.Length );
      // The data reaches the disk before the stream closes and the file is hidden.
      flux.Flush( flushToDisk: true );
    }
    MarkHidden( cible );
  }

  /// <summary>
  /// Remplace l'indice existant par une identité fraîche.
  /// </summary>
  /// <param name="dossier">Racine du dossier du jeu.</param>
  /// <param name="identifiant">Identité de remplacement.</param>
  /// <param name="creation">Instant exact de cette réinitialisation.</param>
  public static void WriteMarkerAtomic( string dossier, Guid identifiant,
    DateTimeOffset creation )
  {
    string cible = Path.Combine( dossier,
      Resources.StringTable.kx() );
    string temporaire = cible + Resources.StringTable.lv();
    // Resets the current marker to normal attributes before it is replaced, which also drops the
    // Hidden flag set by MarkHidden.
    if( File.Exists( cible ) ) {
      File.SetAttributes( cible, FileAttributes.Normal );
    }

    // FileMode.Create truncates any temporary file left by an earlier attempt.
    using( FileStream flux = new( temporaire, FileMode.Create,
        FileAccess.Write, FileShare.None ) ) {
      byte[] donnees = BuildMarkerJson( identifiant, creation );
      flux.Write( donnees, 0, donnees.Length );
      flux.Flush( flushToDisk: true );
    }
    // The target is replaced only after the new content has been flushed to disk, so a failed
    // write leaves the old marker in place.
    File.Move( temporaire, cible, overwrite: true );
    MarkHidden( cible );
  }

  private static byte[] BuildMarkerJson( Guid identifiant,
    DateTimeOffset creation )
  {
    // Five values in order: the format version, the expected kind string, the Guid in the same
    // format specifier ReadMarkerId parses with, the creation instant converted to UTC and
    // formatted with invariant culture, and one further string from the table.
    string json = JsonSerializer.Serialize(
      new Auth.VersionedRecord<int, string, string, string, string>(
        FormatVersion,
        Resources.StringTable.qD(),
        identifiant.ToString(
          Resources.StringTable.MD()
        ),
        creation.UtcDateTime.ToString(
          Resources.StringTable.qd(),
          System.Globalization.CultureInfo
            .InvariantCulture
        ),
        Resources.StringTable.qE() ) );
    // Encoding.UTF8.GetBytes emits no byte order mark.
    return System.Text.Encoding.UTF8.GetBytes( json );
  }

  private static void MarkHidden( string chemin )
  {
    // ORs Hidden onto the current attributes, so any other flags are kept.
    File.SetAttributes(
      chemin,
      File.GetAttributes( chemin ) | FileAttributes.Hidden );
  }
}
