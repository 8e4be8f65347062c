namespace RennoNo.ViewModels;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Auth;
using global::Launcher;
using global::Localization;
using RennoNo.Services;
using Melvato.Shared.Juridique.Acceptations;

public sealed partial class AccordDeTestViewModel : ViewModelBase
{
    private readonly AcceptationService _accord;
    private readonly TexteAAccepter _texte;
    private readonly Action _apresLAcceptation;
    private readonly Action _plusTard;
    private readonly Func<string, Task> _relire;
    private readonly Action _sessionExpiree;
    private bool _repondu;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoteDuBouton))]
    [NotifyCanExecuteChangedFor(nameof(AccepterCommand))]
    private bool _caseCochee;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AccepterCommand))]
    [NotifyCanExecuteChangedFor(nameof(PlusTardCommand))]
    private bool _envoiEnCours;

    public Func<Uri, Task<bool>> OuvrirLaPage { get; init; } = ExternalLinkLauncher.OpenLinkAsync;

    /// <param name="accord">Le service qui porte l'appel — ce composant ne touche jamais le reseau.</param>
    /// <param name="texte">Le texte telecharge, dans la langue affichee. La page ne fait aucune requete.</param>
    /// <param name="apresLAcceptation">Appele quand l'acceptation est gardee — pas de confirmation, le bouton la vaut.</param>
    /// <param name="plusTard">Le testeur ferme sans choisir : le launcher n'est pas bloque.</param>
    /// <param name="relire">Le texte a bouge : on charge la version recue et on reaffiche l'accord.</param>
    /// <param name="sessionExpiree">Refusee pour session expiree : le compte sort, la connexion doit revenir.</param>
    /// <param name="message">Ce qui ramene le testeur ici : premier passage ou version nouvelle.</param>
    public AccordDeTestViewModel(
        AcceptationService accord,
        TexteAAccepter texte,
        Action apresLAcceptation,
        Action plusTard,
        Func<string, Task> relire,
        Action sessionExpiree,
        string? message = null)
    {
        _accord = accord ?? throw new ArgumentNullException(nameof(accord));
        _texte = texte ?? throw new ArgumentNullException(nameof(texte));
        _apresLAcceptation = apresLAcceptation ?? throw new ArgumentNullException(nameof(apresLAcceptation));
        _plusTard = plusTard ?? throw new ArgumentNullException(nameof(plusTard));
        _relire = relire ?? throw new ArgumentNullException(nameof(relire));
        _sessionExpiree = sessionExpiree ?? throw new ArgumentNullException(nameof(sessionExpiree));

        // Encadres et texte entier : le testeur peut lire sans accepter.
        AccordLayout parse = AccordLayout.Parse(texte.Contenu, NouvelleVersion);
        Encadres = parse.Encadres;
        TexteEntier = parse.TexteEntier;

        if (message != null)
        {
            Dire(message, TonStatut.Avertissement);
        }
        else
        {
            Dire(Localizer.Translate(NouvelleVersion ? Cles.AccordMessageModif : Cles.AccordMessageIntro), NouvelleVersion ? TonStatut.Avertissement : TonStatut.Neutre);
        }
    }

    public bool NouvelleVersion => _texte.VersionDejaAcceptee is not null;

    public string Titre => Localizer.Translate(NouvelleVersion ? Cles.AccordTitreModif : Cles.AccordTitreIntro);

    public string Introduction => Localizer.Translate(NouvelleVersion ? Cles.AccordIntroModif : Cles.AccordIntroInitial);

    /// <summary>
    /// La version et sa date d'entree en vigueur ; la date vient du texte et non de
    /// l'horloge du poste.
    /// </summary>
    public string LigneDeVersion => Localizer.TranslateFormat(
        Cles.AccordLigneVersionNumeroDateFormatee,
        new object[] { _texte.Version, _texte.EnVigueurLe.ToDateTime(TimeOnly.MinValue) });

    /// <summary>
    /// Le texte recu est dans la langue par defaut alors que le launcher est dans une
    /// autre langue : on le signale. Vide sinon.
    /// </summary>
    public string AvisDeLangue =>
        string.Equals(_texte.Langue, Localizer.LangueTexteDefaut, StringComparison.Ordinal)
        && !string.Equals(Localizer.Langue, Localizer.LangueTexteDefaut, StringComparison.Ordinal)
            ? Localizer.Translate(Cles.AccordAvisLangueAlternative)
            : string.Empty;

    /// <summary>Les paragraphes encadres, en titres stylés.</summary>
    public IReadOnlyList<ContentSection> Encadres { get; }

    /// <summary>
    /// Le texte entier du serveur, dans son ordre.
    /// </summary>
    public IReadOnlyList<MarkdownBlock> TexteEntier { get; }

    public string NoteDuBouton => Localizer.Translate(CaseCochee ? Cles.AccordActionAccepterCoche : Cles.AccordActionAccepterNonCoche);

    private bool PeutAccepter => CaseCochee && !EnvoiEnCours && !_repondu;

    private bool PeutRepondre => !EnvoiEnCours && !_repondu;

    [RelayCommand(CanExecute = nameof(PeutAccepter))]
    public async Task AccepterAsync()
    {
        if (!PeutAccepter)
        {
            return;
        }

        EnvoiEnCours = true;
        Dire(Localizer.Translate(Cles.AccordMessageEnCours), TonStatut.Neutre);

        AcceptationResult resultat;
        try
        {
            resultat = await _accord.AccepterAsync(_texte, CaseCochee);
        }
        finally
        {
            EnvoiEnCours = false;
        }

        switch (resultat.Issue)
        {
            case IssueDeLAcceptation.Gardee:
                // Pas de confirmation, pas de bandeau : la page se ferme, le launcher
                // continue.
                _repondu = true;
                _apresLAcceptation();
                break;

            case IssueDeLAcceptation.TexteChange:
                // On doit lire ce qu'on signe : la version recue remplace l'ecran, la
                // case redemande un geste neuf. Pas de requete en boucle.
                _repondu = true;
                await _relire(Localizer.Translate(Cles.AccordMessageRechargeEnsuite));
                break;

            case IssueDeLAcceptation.CaseManquante:
                CaseCochee = false;
                Dire(Localizer.Translate(Cles.AccordMessageCaseManquante), TonStatut.Avertissement);
                break;

            case IssueDeLAcceptation.SessionExpiree:
                // le compte sort, la connexion revient.
                _repondu = true;
                _sessionExpiree();
                break;

            case IssueDeLAcceptation.NonEnvoyee:
                string raison = resultat.Echec != null ? ErrorClassifier.LogAndGetDisplayMessage(resultat.Echec, nameof(AccepterAsync)) : Localizer.Translate(Cles.CommunServeurIndisponible);
                Dire(Localizer.TranslateFormat(Cles.AccordMessageNonEnvoyee, new object[] { raison }), TonStatut.Erreur);
                break;

            default: // EtatInattendu
                Dire(Localizer.Translate(Cles.AccordMessageEtatInattendu), TonStatut.Erreur); break;
        }
    }

    [RelayCommand(CanExecute = nameof(PeutRepondre))]
    public void PlusTard()
    {
        if (!PeutRepondre)
        {
            return;
        }

        _repondu = true;
        _plusTard();
    }

    /// <summary>
    /// Le lien de secours, sur le site <i>dans la langue affichee</i>.
    /// </summary>
    [RelayCommand]
    public async Task LireSurLeSiteAsync()
    {
        var uri = SitePages.PageUri(PageDuSite.AccordDesTesteurs, Localizer.Langue);
        bool ouvert = SitePages.IsSitePage(uri);
        if (ouvert)
        {
            ouvert = await OuvrirLaPage(uri);
        }

        if (!ouvert)
        {
            Dire(Localizer.Translate(Cles.CommunNavigateurIntrouvable), TonStatut.Avertissement);
        }
    }

    private void Dire(string phrase, TonStatut ton)
    {
        Message = phrase;
        Ton = ton;
    }
}
