using Melvato.Shared.Juridique;

namespace Launcher.Core;

/// <summary>
/// Les textes que ce poste fait accepter au premier démarrage, tels que le registre partagé les publie :
/// la version en vigueur de chaque document, dans chacune de ses langues, avec son empreinte.
/// </summary>
public static class LegalTextCatalog
{
    /// <summary>La licence et les conditions d'utilisation.</summary>
    public static IReadOnlyList<string> Documents { get; } = [RegistreDesTextes.Licence, RegistreDesTextes.Conditions];

    /// <summary>Le catalogue courant, lu dans les ressources du registre.</summary>
    public static IReadOnlyList<LegalDocument> Courants =>
        Documents
            .Select(RegistreDesTextes.EnVigueur)
            .SelectMany(version => version.Langues.Select(langue => TextesPublies.Lire(version, langue)))
            .Select(texte => new LegalDocument(texte.Id, texte.Version, texte.Langue, texte.EnVigueurLe, texte.Contenu, texte.Empreinte))
            .ToList();
}
