/*
 * Builds the immutable set of texts and visibility flags that the status band shows for one
 * EtatJeu, from the values in a DonneesAffichage. The single static factory Pour runs one switch
 * per state-dependent text, then fills the positional record parameters and the init-only
 * properties in one expression. Every user-visible text goes through Localizer with a StringTable
 * entry, so the result depends on the active language at the moment Pour is called.
 */
using System;
using Localization;
using Resources;

namespace RennoNo.ViewModels;

// Ce qu'il faut afficher pour un état donné, écrit dans la "forme" du composant de la bande.
// Calculé une fois (Pour) puis copié tel quel.
public sealed record AffichageEtat(
    string ValeurVersion, bool VersionEstTransition, string SousTitreVersion,
    bool AvertissementVisible, string TexteAvertissement,
    bool ProgressionVisible, bool ProgressionEnErreur, string TexteProgression,
    string LibelleAction, bool ActionActive,
    bool SecondaireVisible, string LibelleSecondaire, bool SecondaireAnnule,
    bool SaisieCleVisible)
{
    /// <summary>
    /// The init-only properties below are assigned only in the object initializer at the end of
    /// Pour; anything not set there keeps false or string.Empty.
    /// </summary>
    public bool ChoixDuDossierVisible { get; init; }
    public bool DossierIntrouvableVisible { get; init; }
    public string CheminDuJeu { get; init; } = string.Empty;
    public bool PlaceDuDossierVisible { get; init; }
    public string PlaceDuDossier { get; init; } = string.Empty;
    public string AideDeLEmbleme { get; init; } = string.Empty;
    public bool ReinstallerEnJeuVisible { get; init; }
    // Ne vaut que pour EnJeu ; reste vide pour les autres états.
    public string InfobulleDuReinstallerEnJeu { get; init; } = string.Empty;
    public bool PhraseDuDossierVisible { get; init; }
    public string PhraseDuDossier { get; init; } = string.Empty;
    public bool DossierParDefautVisible { get; init; }
    public string LibelleChoisir { get; init; } = string.Empty;
    // Les lignes de chiffres du panneau d'avancement. Le texte du pourcentage est toujours
    // porté ; les autres textes restent vides quand ils ne sont pas visibles.
    public string TexteDuPourcentage { get; init; } = string.Empty;
    public bool PoidsVisible { get; init; }
    public string TexteDesPoids { get; init; } = string.Empty;
    public bool DebitVisible { get; init; }
    public string TexteDuDebit { get; init; } = string.Empty;
    public bool ResteVisible { get; init; }
    public string TexteDuReste { get; init; } = string.Empty;

    /// <summary>
    /// Reads d only and keeps no state, so two calls with the same state, data and language give
    /// equal records, since the record compares by value.
    /// </summary>
    public static AffichageEtat Pour(EtatJeu etat, DonneesAffichage d)
    {
        // In Erreur, if the game is not installed, the remote version is shown, or the StringAt720
        // text when that version is empty. If it is installed, one version is shown when installed
        // and remote match ordinally, and both are formatted together otherwise. The default arm
        // gives the formatted pair for every state not listed, such as MajOptionnelle and
        // MajObligatoire.
        var valeurVersion = etat switch
        {
            EtatJeu.AccesRequis => d.JeuInstalle && !string.IsNullOrEmpty(d.VersionInstallee)
                ? d.VersionInstallee
                : Localizer.Translate(StringTable.StringAt720()),
            EtatJeu.NonInstalle or EtatJeu.DossierIntrouvable => Localizer.Translate(StringTable.StringAt720()),
            EtatJeu.AJour or EtatJeu.EnJeu => d.VersionInstallee,
            EtatJeu.Telechargement => d.VersionDistante,
            EtatJeu.Erreur => !d.JeuInstalle
                ? string.IsNullOrEmpty(d.VersionDistante)
                    ? Localizer.Translate(StringTable.StringAt720())
                    : d.VersionDistante
                : string.Equals(d.VersionInstallee, d.VersionDistante, StringComparison.Ordinal)
                    ? d.VersionInstallee
                    : Localizer.TranslateFormat(StringTable.StringAt721(), new object[] { d.VersionInstallee, d.VersionDistante }),
            _ => Localizer.TranslateFormat(StringTable.StringAt721(), new object[] { d.VersionInstallee, d.VersionDistante }),
        };
        // For AJour, a check made 0 minutes ago (below 1) picks the StringAt725 text, while 5
        // minutes formats StringAt724 with 5. MajObligatoire shows the raw size string without any
        // translation.
        var sousTitreVersion = etat switch
        {
            EtatJeu.NonInstalle => string.IsNullOrEmpty(d.Taille) ? string.Empty : Localizer.TranslateFormat(StringTable.StringAt722(), new object[] { d.VersionDistante, d.Taille }),
            EtatJeu.EnJeu => Localizer.Translate(StringTable.StringAt723()),
            EtatJeu.AJour => d.MinutesDepuisVerification < 1
                ? Localizer.Translate(StringTable.StringAt725())
                : Localizer.TranslateFormat(StringTable.StringAt724(), new object[] { d.MinutesDepuisVerification }),
            EtatJeu.MajOptionnelle => string.IsNullOrEmpty(d.Taille) ? string.Empty : Localizer.TranslateFormat(StringTable.StringAt726(), new object[] { d.Taille }),
            EtatJeu.MajObligatoire => d.Taille,
            EtatJeu.Telechargement => d.JeuInstalle && !string.IsNullOrEmpty(d.VersionInstallee)
                ? Localizer.TranslateFormat(StringTable.StringAt727(), new object[] { d.VersionInstallee })
                : string.Empty, // installation, pas MAJ : rien d'autre à dire sous la version
            _ => string.Empty,
        };
        var enErreur = etat == EtatJeu.Erreur;
        // Both progression formats take the same three arguments, and the text is built for every
        // state even though ProgressionVisible is only true in Telechargement and Erreur.
        var texteProgression = enErreur ? Localizer.TranslateFormat(StringTable.StringAt729(), new object[] { d.Pourcentage, d.Recu, d.Total }) : Localizer.TranslateFormat(StringTable.StringAt728(), new object[] { d.Pourcentage, d.Recu, d.Total });
        // When the game is not installed, Telechargement and Erreur fall back to the same label as
        // NonInstalle, so the button reads the same before and during a first installation.
        var libelleAction = etat switch
        {
            EtatJeu.NonInstalle or EtatJeu.DossierIntrouvable => Localizer.Translate(StringTable.StringAt730()), // tout à venir
            EtatJeu.AccesRequis => Localizer.Translate(StringTable.StringAt731()),
            EtatJeu.Telechargement => Localizer.Translate(d.JeuInstalle ? StringTable.StringAt732() : StringTable.StringAt730()),
            EtatJeu.EnJeu => Localizer.Translate(StringTable.StringAt733()),
            EtatJeu.Erreur => Localizer.Translate(d.JeuInstalle ? StringTable.StringAt734() : StringTable.StringAt730()),
            EtatJeu.MajObligatoire => Localizer.Translate(StringTable.StringAt734()),
            _ => Localizer.Translate(StringTable.StringAt732()),
        };
        // Erreur reuses the MajObligatoire help when the game is installed and the NonInstalle
        // help when it is not. States with no arm, such as Telechargement, get an empty help text.
        var aideDeLEmbleme = etat switch
        {
            EtatJeu.NonInstalle => Localizer.Translate(StringTable.StringAt735()),
            EtatJeu.AJour or EtatJeu.MajOptionnelle => Localizer.Translate(StringTable.StringAt736()),
            EtatJeu.MajObligatoire => Localizer.Translate(StringTable.StringAt737()),
            EtatJeu.Erreur => Localizer.Translate(d.JeuInstalle ? StringTable.StringAt737() : StringTable.StringAt735()),
            EtatJeu.AccesRequis => Localizer.Translate(StringTable.StringAt738()),
            EtatJeu.EnJeu => Localizer.Translate(StringTable.StringAt733()),
            _ => string.Empty,
        };
        // The fallback label is also produced for states where SecondaireVisible is false, so
        // LibelleSecondaire is never empty.
        var libelleSecondaire = etat switch
        {
            EtatJeu.MajOptionnelle => Localizer.Translate(StringTable.StringAt740()),
            EtatJeu.Telechargement => Localizer.Translate(StringTable.StringAt739()),
            _ => Localizer.Translate(StringTable.StringAt521()),
        };
        var texteDuPourcentage = Localizer.TranslateFormat(StringTable.StringAt741(), new object[] { d.Pourcentage });
        // Weights need both received and total strings; an empty one hides the line instead of
        // showing a half-filled format.
        var poidsVisible = etat == EtatJeu.Telechargement && !string.IsNullOrEmpty(d.Recu) && !string.IsNullOrEmpty(d.Total);
        // The rate shows only while bytes are flowing and the download is below 100 percent. For
        // example, 2048.6 bytes per second is rounded to 2049 before ByteSizeText.Format, and at
        // 100 percent the line hides even if a rate is still reported.
        var debitVisible = etat == EtatJeu.Telechargement && d.OctetsParSeconde > 0 && d.Pourcentage < 100;
        // Kept in a local because the folder phrase and the default-folder flag below both depend
        // on it.
        var choixDuDossierVisible = etat is EtatJeu.NonInstalle or EtatJeu.DossierIntrouvable;
        // The second positional argument is VersionEstTransition: false only for NonInstalle,
        // AJour, EnJeu, Verification and LancementEnCours, and true for every other state.
        // ActionActive turns off during Telechargement, Verification and LancementEnCours.
        return new AffichageEtat(
            valeurVersion, etat is not (EtatJeu.NonInstalle or EtatJeu.AJour or EtatJeu.EnJeu or EtatJeu.Verification or EtatJeu.LancementEnCours), sousTitreVersion,
            AvertissementVisible: etat == EtatJeu.MajObligatoire,
            TexteAvertissement: Localizer.Translate(StringTable.StringAt742()),
            ProgressionVisible: etat is EtatJeu.Telechargement or EtatJeu.Erreur,
            ProgressionEnErreur: enErreur,
            TexteProgression: texteProgression,
            LibelleAction: libelleAction,
            ActionActive: etat is not (EtatJeu.Telechargement or EtatJeu.Verification or EtatJeu.LancementEnCours),
            SecondaireVisible: etat is EtatJeu.AJour or EtatJeu.MajOptionnelle or EtatJeu.Telechargement,
            LibelleSecondaire: libelleSecondaire,
            SecondaireAnnule: etat == EtatJeu.Telechargement,
            SaisieCleVisible: etat == EtatJeu.AccesRequis)
        {
            // The folder phrase requires a non-empty PhraseDuDossier and either the folder choice
            // or one of AJour, MajOptionnelle, MajObligatoire or Erreur. The remaining-time line
            // repeats the same three conditions as its flag: downloading, SecondesRestantes of 0
            // or more, and below 100 percent. A negative value such as -1 therefore hides the line
            // and leaves its text empty. LibelleChoisir is always filled and switches its text on
            // DossierIllisible alone.
            ChoixDuDossierVisible = choixDuDossierVisible,
            DossierIntrouvableVisible = etat == EtatJeu.DossierIntrouvable,
            CheminDuJeu = d.CheminDuJeu,
            PlaceDuDossierVisible = etat == EtatJeu.NonInstalle && !string.IsNullOrEmpty(d.PlaceDuDossier),
            PlaceDuDossier = d.PlaceDuDossier,
            AideDeLEmbleme = aideDeLEmbleme,
            ReinstallerEnJeuVisible = etat == EtatJeu.EnJeu,
            InfobulleDuReinstallerEnJeu = etat == EtatJeu.EnJeu ? Localizer.Translate(StringTable.StringAt743()) : string.Empty,
            PhraseDuDossierVisible = !string.IsNullOrEmpty(d.PhraseDuDossier) && (choixDuDossierVisible || etat is EtatJeu.AJour or EtatJeu.MajOptionnelle or EtatJeu.MajObligatoire or EtatJeu.Erreur),
            PhraseDuDossier = d.PhraseDuDossier,
            // Visible seulement quand le choix du dossier est là.
            DossierParDefautVisible = choixDuDossierVisible && d.DossierChoisi,
            LibelleChoisir = Localizer.Translate(d.DossierIllisible ? StringTable.StringAt745() : StringTable.StringAt744()),
            TexteDuPourcentage = texteDuPourcentage,
            PoidsVisible = poidsVisible,
            TexteDesPoids = poidsVisible ? Localizer.TranslateFormat(StringTable.StringAt746(), new object[] { d.Recu, d.Total }) : string.Empty,
            DebitVisible = debitVisible,
            TexteDuDebit = debitVisible ? Localizer.TranslateFormat(StringTable.StringAt747(), new object[] { ByteSizeText.Format((long)Math.Round(d.OctetsParSeconde)) }) : string.Empty,
            ResteVisible = etat == EtatJeu.Telechargement && d.SecondesRestantes >= 0 && d.Pourcentage < 100,
            TexteDuReste = etat == EtatJeu.Telechargement && d.SecondesRestantes >= 0 && d.Pourcentage < 100 ? Localizer.TranslateFormat(StringTable.StringAt748(), new object[] { DurationFormatter.FormatDuration(d.SecondesRestantes) }) : string.Empty,
        };
    }
}
