using RennoNo.Effets;
using System.Windows.Input;

namespace RennoNo.ViewModels;

/// <summary>
/// Contrat d'une action affichée dans le dock bas-droite du launcher.
/// </summary>
public interface IActionDeLEmbleme
{
    /// <summary>Libellé court affiché sous l'icône de la barre.</summary>
    string LibelleDeLEmbleme { get; }

    /// <summary>Aide courte affichée en infobulle.</summary>
    string AideDeLEmbleme => string.Empty;

    /// <summary>Signe géométrique rendu au centre du bouton.</summary>
    GabaritDuMot GabaritDeLEmbleme { get; }

    /// <summary>Progression 0.0-1.0 affichée à l'intérieur du bouton.</summary>
    double ProgressionDeLEmbleme { get; }

    /// <summary>Vrai quand le bouton doit rester sobre et discret.</summary>
    bool EmblemeEteint { get; }

    /// <summary>Vrai quand le bouton est actuellement de couleur vive.</summary>
    bool EmblemeActif { get; }

    /// <summary>Vrai quand le bouton est mis en valeur par défaut.</summary>
    bool EmblemeParDefaut { get; }

    /// <summary>Commande exécutée au clic sur le bouton.</summary>
    ICommand CommandeDeLEmbleme { get; }
}
