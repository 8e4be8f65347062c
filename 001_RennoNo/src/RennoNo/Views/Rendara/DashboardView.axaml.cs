/*
 * Avalonia code-behind for the dashboard control: it loads the control's XAML markup, then looks
 * up each named element in the control's name scope and keeps it in a nullable field so code can
 * reach it directly. A static converter turns an "active" flag into a translated marker string,
 * for use in bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RennoNo.ViewModels;
using RennoNo.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using Localization;


namespace RennoNo.Views.Rendara;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Every element field below stays null when no name scope is found or no element with that
    /// name was registered. Callers must null-check before use.
    /// </summary>
    internal Canvas? Plan;
    internal Grid? ColonneGauche;
    internal ContentControl? CarteDuPilote;
    internal Border? ConfirmationDeLaDeconnexion;
    internal Panel? PlaceDuSoutien;
    internal ContentControl? CarteDuSoutien;
    internal StackPanel? PieceDuSoutien;
    internal CheckBox? CaseDuMajeur;
    internal Grid? ColonneDroite;
    internal ContentControl? CarteDeLAlpha;
    internal Button? LireLAccordDeTest;
    internal ContentControl? CarteDuDossier;
    internal Button? ChoisirLeDossierDeLaCarte;
    internal ContentControl? CarteDuJournal;
    internal TextBlock? CompteDesEntrees;
    internal ItemsControl? ActualitesDuJournal;
    internal ItemsControl? NotesDuJournal;
    internal Button? RouvrirLesCartesDeGauche;
    internal Button? ReplierLesCartesDeGauche;
    internal Button? RouvrirLesCartesDeDroite;
    internal Border? PastilleDuJournal;
    internal TextBlock? CompteDeLaLanguette;
    internal Button? ReplierLesCartesDeDroite;
    internal Panel? PlaceDeLaLigneDesPoids;
    internal StackPanel? LigneDesPoids;
    internal Button? AnnulerLeTelechargement;
    internal Panel? PlaceDeLaLigneDeLaVersion;
    internal StackPanel? LigneDeLaVersion;
    internal Button? BoutonSecondDeLaVersion;
    internal Button? ReinstallerEnJeu;
    internal Panel? PlaceDeLaSecondeLigne;
    internal StackPanel? SecondeLigne;
    internal Panel? PlaceDeLaLigneDeLaCle;
    internal StackPanel? LigneDeLaCle;
    internal UnderlineTextBox? ChampDeLaCle;
    internal Panel? PlaceDuBlocDuDossierIntrouvable;
    internal StackPanel? BlocDuDossierIntrouvable;
    internal Button? ChoisirLeDossierIntrouvable;
    internal Panel? PlaceDuBandeauDesNouvelles;
    internal Grid? BandeauDesNouvelles;
    internal ContentControl? FicheDuSupport;
    internal Panel? PiecesDesBarres;
    internal StackPanel? PostesDuTableau;
    internal Button? PosteDuJeu;
    internal Button? PosteDuSupport;
    internal Button? PosteDuDossier;
    internal StackPanel? LiensDuSite;

    public DashboardView()
    {
        // Uses the default loadXaml of true, so the markup exists before the name lookups run.
        InitializeComponent();
    }

    /// <summary>
    /// With loadXaml false the markup is not loaded, so the lookups only find names already
    /// registered in an existing scope. FindNameScope is resolved again for each lookup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        Plan = this.FindNameScope()?.Find<Canvas>("Plan");
        ColonneGauche = this.FindNameScope()?.Find<Grid>("ColonneGauche");
        CarteDuPilote = this.FindNameScope()?.Find<ContentControl>("CarteDuPilote");
        ConfirmationDeLaDeconnexion = this.FindNameScope()?.Find<Border>("ConfirmationDeLaDeconnexion");
        PlaceDuSoutien = this.FindNameScope()?.Find<Panel>("PlaceDuSoutien");
        CarteDuSoutien = this.FindNameScope()?.Find<ContentControl>("CarteDuSoutien");
        PieceDuSoutien = this.FindNameScope()?.Find<StackPanel>("PieceDuSoutien");
        CaseDuMajeur = this.FindNameScope()?.Find<CheckBox>("CaseDuMajeur");
        ColonneDroite = this.FindNameScope()?.Find<Grid>("ColonneDroite");
        CarteDeLAlpha = this.FindNameScope()?.Find<ContentControl>("CarteDeLAlpha");
        LireLAccordDeTest = this.FindNameScope()?.Find<Button>("LireLAccordDeTest");
        CarteDuDossier = this.FindNameScope()?.Find<ContentControl>("CarteDuDossier");
        ChoisirLeDossierDeLaCarte = this.FindNameScope()?.Find<Button>("ChoisirLeDossierDeLaCarte");
        CarteDuJournal = this.FindNameScope()?.Find<ContentControl>("CarteDuJournal");
        CompteDesEntrees = this.FindNameScope()?.Find<TextBlock>("CompteDesEntrees");
        ActualitesDuJournal = this.FindNameScope()?.Find<ItemsControl>("ActualitesDuJournal");
        NotesDuJournal = this.FindNameScope()?.Find<ItemsControl>("NotesDuJournal");
        RouvrirLesCartesDeGauche = this.FindNameScope()?.Find<Button>("RouvrirLesCartesDeGauche");
        ReplierLesCartesDeGauche = this.FindNameScope()?.Find<Button>("ReplierLesCartesDeGauche");
        RouvrirLesCartesDeDroite = this.FindNameScope()?.Find<Button>("RouvrirLesCartesDeDroite");
        PastilleDuJournal = this.FindNameScope()?.Find<Border>("PastilleDuJournal");
        CompteDeLaLanguette = this.FindNameScope()?.Find<TextBlock>("CompteDeLaLanguette");
        ReplierLesCartesDeDroite = this.FindNameScope()?.Find<Button>("ReplierLesCartesDeDroite");
        PlaceDeLaLigneDesPoids = this.FindNameScope()?.Find<Panel>("PlaceDeLaLigneDesPoids");
        LigneDesPoids = this.FindNameScope()?.Find<StackPanel>("LigneDesPoids");
        AnnulerLeTelechargement = this.FindNameScope()?.Find<Button>("AnnulerLeTelechargement");
        PlaceDeLaLigneDeLaVersion = this.FindNameScope()?.Find<Panel>("PlaceDeLaLigneDeLaVersion");
        LigneDeLaVersion = this.FindNameScope()?.Find<StackPanel>("LigneDeLaVersion");
        BoutonSecondDeLaVersion = this.FindNameScope()?.Find<Button>("BoutonSecondDeLaVersion");
        ReinstallerEnJeu = this.FindNameScope()?.Find<Button>("ReinstallerEnJeu");
        PlaceDeLaSecondeLigne = this.FindNameScope()?.Find<Panel>("PlaceDeLaSecondeLigne");
        SecondeLigne = this.FindNameScope()?.Find<StackPanel>("SecondeLigne");
        PlaceDeLaLigneDeLaCle = this.FindNameScope()?.Find<Panel>("PlaceDeLaLigneDeLaCle");
        LigneDeLaCle = this.FindNameScope()?.Find<StackPanel>("LigneDeLaCle");
        ChampDeLaCle = this.FindNameScope()?.Find<UnderlineTextBox>("ChampDeLaCle");
        PlaceDuBlocDuDossierIntrouvable = this.FindNameScope()?.Find<Panel>("PlaceDuBlocDuDossierIntrouvable");
        BlocDuDossierIntrouvable = this.FindNameScope()?.Find<StackPanel>("BlocDuDossierIntrouvable");
        ChoisirLeDossierIntrouvable = this.FindNameScope()?.Find<Button>("ChoisirLeDossierIntrouvable");
        PlaceDuBandeauDesNouvelles = this.FindNameScope()?.Find<Panel>("PlaceDuBandeauDesNouvelles");
        BandeauDesNouvelles = this.FindNameScope()?.Find<Grid>("BandeauDesNouvelles");
        FicheDuSupport = this.FindNameScope()?.Find<ContentControl>("FicheDuSupport");
        PiecesDesBarres = this.FindNameScope()?.Find<Panel>("PiecesDesBarres");
        PostesDuTableau = this.FindNameScope()?.Find<StackPanel>("PostesDuTableau");
        PosteDuJeu = this.FindNameScope()?.Find<Button>("PosteDuJeu");
        PosteDuSupport = this.FindNameScope()?.Find<Button>("PosteDuSupport");
        PosteDuDossier = this.FindNameScope()?.Find<Button>("PosteDuDossier");
        LiensDuSite = this.FindNameScope()?.Find<StackPanel>("LiensDuSite");
    }
    /// <summary>
    /// A true input yields the translated marker; a false input yields null, so the bound target
    /// gets no text.
    /// </summary>
    public static readonly IValueConverter StatutDuPoste = new FuncValueConverter<bool, string>(actif => actif ? Localizer.Translate("\u203a") : null);
};
