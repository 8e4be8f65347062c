using System;

namespace Launcher.Core;

/// <summary>
/// Version d'un texte juridique tenue par le launcher.
/// </summary>
public sealed record LegalDocument(
  /// <summary>Identifiant stable du texte.</summary>
  string Id,

  /// <summary>Référence de version du texte.</summary>
  string Version,

  /// <summary>Langue du texte.</summary>
  string Langue,

  /// <summary>Date civile de mise en vigueur.</summary>
  DateOnly EnVigueurLe,

  /// <summary>Texte à afficher.</summary>
  string Contenu,

  /// <summary>Empreinte du texte.</summary>
  string Empreinte )
{
}
