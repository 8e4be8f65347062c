using System.Collections.Generic;
using System.Threading.Tasks;

using Avalonia.Platform.Storage;

using Localization;

using Resources;

namespace Launcher.Core;

/// <summary>
/// Choix du dossier du Relais, séparé de la fenêtre.
/// </summary>
public sealed class FolderPicker
{
    private readonly System.Func<IStorageProvider?> fournisseur;

    public FolderPicker (System.Func<IStorageProvider?> fournisseur)
    {
        this.fournisseur=fournisseur??throw new System.ArgumentNullException(StringTable.ProviderParamName());
    }

    /// <summary>Le dossier départ d'abord, s'il se résout : sinon l'explorateur en son propre lieu.</summary>
    public async Task<string?> PickFolderAsync (string? dossierDepart)
    {
        IStorageProvider? fournisseur=this.fournisseur();
        if(fournisseur==null||!fournisseur.CanPickFolder)
            return null;

        Avalonia.Platform.Storage.IStorageFolder? depart=string.IsNullOrEmpty(dossierDepart)
            ? null
            : await fournisseur.TryGetFolderFromPathAsync(dossierDepart).ConfigureAwait(true);

        IReadOnlyList<IStorageFolder> choix=
            await fournisseur.OpenFolderPickerAsync(BuildPickerOptions(depart)).ConfigureAwait(true);

        return ResolveInitialPath(choix.Count,choix.Count==0?null:choix[0].TryGetLocalPath());
    }

    public static FolderPickerOpenOptions BuildPickerOptions (IStorageFolder? depart)
    {
        return new FolderPickerOpenOptions
        {
            Title =Localizer.Translate(StringTable.PickFolderTitleKey()),
            AllowMultiple=false,
            SuggestedStartLocation=depart
        };
    }

    /// <summary>
    /// Aucune sélection rend null ; un dossier choisi sans chemin local rend une chaîne vide.
    /// </summary>
    public static string ResolveInitialPath (int selections, string? chemin) =>
        selections == 0 ? null! : chemin ?? string.Empty;
}
