/*
 * Drives a support contact form: it first probes the support service, then lets the player fill a
 * draft, checks it locally, sends it, and turns the outcome into a receipt screen, a refusal on
 * one field, or a fallback screen. Every field value lives in the shared SupportDraft, which the
 * field properties read and write. The error and help texts are computed getters driven by the
 * _tentative flag and the _refusDuServeur dictionary, so each change has to be followed by
 * NotifierLesErreurs before the view redraws them. SonderAsync has to run first, because
 * EnvoyerAsync does nothing unless the step is Saisie.
 */
using Auth;
using CommunityToolkit.Mvvm.Input;
using Launcher;
using Localization;
using RennoNo.Services;
using Melvato.Shared.Juridique.Support;
using Resources;
using System.Runtime.CompilerServices;

namespace RennoNo.ViewModels;

/// <summary>
/// La fiche du support : une adresse pour la r&eacute;ponse, un sujet et le
/// message lui-m&ecirc;me, avec le compte du joueur s&rsquo;il y en a un.
///
/// Elle d&eacute;bute par un sondage du support : ferm&eacute;, satur&eacute; ou
/// injoignable, la fiche se replie d&egrave;s l&rsquo;ouverture.
/// </summary>
public sealed partial class FicheDuSupportViewModel : ViewModelBase
{
    public const int CaracteresTapesAuPlus = 10000;

    /// <summary>
    /// When null, the probe reports Injoignable and every send attempt yields an Injoignable issue,
    /// so the form falls back without touching the network.
    /// </summary>
    private readonly AuthService? _auth;
    private readonly SupportDraft _brouillon;
    /// <summary>
    /// Its presence alone decides PeutRelier; it is only invoked through
    /// AuthService.ObtenirAutomatiquementAsync when the player asked to link the account.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>>? _jetonDuCompte;
    private readonly string? _versionDuJeu;
    /// <summary>
    /// Only the Connexion gate shows the cancel, close and back-to-login buttons; for any other
    /// gate all three stay hidden.
    /// </summary>
    private readonly PorteDuSupport _porte;
    private readonly Action _fermer;
    private readonly TimeProvider _horloge;

    private EtapeDeLaFiche _etape;
    private RaisonDuRepli _raison;
    /// <summary>
    /// True when the current fallback came from a send rather than from the probe; it enables
    /// RevenirAuMessage and makes ReessayerAsync resend instead of probing again.
    /// </summary>
    private bool _repliDUnEnvoi;
    /// <summary>
    /// Set only when a send returns TropDeMessages, and read only by that branch of TexteDuRepli.
    /// </summary>
    private TimeSpan? _attente;
    /// <summary>
    /// Set by the first send attempt; until then local validation stays silent and only server
    /// refusals produce field errors, so a fresh form shows no red fields.
    /// </summary>
    private bool _tentative;
    /// <summary>
    /// Receipt time, taken from the server when it supplies one, otherwise from _horloge.
    /// </summary>
    private DateTimeOffset _recueLe;

    /// <summary>
    /// Ce que le serveur a refus&eacute;, champ par champ. Il s&rsquo;oublie d&egrave;s
    /// qu&rsquo;on &eacute;dite le champ, et &agrave; une nouvelle fiche.
    /// </summary>
    private readonly Dictionary<ChampDeLaFiche, RefusDuFormulaire> _refusDuServeur = new();

    /// <summary>
    /// Captured on reception because the draft is reset right after, so the receipt text cannot
    /// read the address from the draft.
    /// </summary>
    private string _adresseDeLaReponse = string.Empty;
    /// <summary>
    /// These flags hold the result of the last copy or link attempt, so the view can confirm
    /// success or show that it failed.
    /// </summary>
    private bool _adresseCopiee;
    private bool _copieRefusee;
    private bool _messageCopie;
    private bool _copieDuMessageRefusee;
    private bool _discordMuet;
    private bool _siteMuet;

    /// <summary>
    /// Le presse-papiers, pour copier l&rsquo;adresse ou le message.
    /// </summary>
    public Func<string, Task<bool>> CopierLeTexte { get; init; } = ClipboardHelper.CopyTextAsync;

    /// <summary>
    /// Le navigateur de cet ordinateur, pour ouvrir le Discord et la
    /// confidentialité.
    /// </summary>
    public Func<Uri, Task<bool>> OuvrirLaPage { get; init; } = ExternalLinkLauncher.OpenLinkAsync;

    /// <summary>
    /// The draft and the close callback are required and throw on null; the clock defaults to the
    /// system clock, and the subject list is built once here.
    /// </summary>
    public FicheDuSupportViewModel(
        AuthService? auth,
        SupportDraft brouillon,
        Func<CancellationToken, Task<string>>? jetonDuCompte,
        string? versionDuJeu,
        PorteDuSupport porte,
        Action fermer,
        TimeProvider? horloge = null)
    {
        _auth = auth;
        _brouillon = brouillon ?? throw new ArgumentNullException(nameof(brouillon));
        _jetonDuCompte = jetonDuCompte;
        _versionDuJeu = versionDuJeu;
        _porte = porte;
        _fermer = fermer ?? throw new ArgumentNullException(nameof(fermer));
        _horloge = horloge ?? TimeProvider.System;

        var sujets = new List<SujetDeLaFiche>();
        // Each subject entry receives this view model along with its code; Choisir is documented
        // as the entry's way to select itself.
        sujets.AddRange(from code in SujetsDuSupport.Tous select new SujetDeLaFiche(code, this));
        Sujets = new ListReadOnlyWrapper<SujetDeLaFiche>(sujets);
    }

    /// <summary>
    /// L&rsquo;identifiant du joueur connect&eacute;, s&rsquo;il y a un compte.
    /// </summary>
    public string? IdDeJoueurDuCompte { get; init; }

    /// <summary>
    /// Le champ &agrave; focaliser, adress&eacute; &agrave; la vue qui connait ses zones de
    /// saisie. D&eacute;clench&eacute; &agrave; l&rsquo;ouverture, au retour au message
    /// et sur le champ qui a &eacute;chou&eacute;.
    /// </summary>
    public event EventHandler<ChampDeLaFiche>? ChampAFocaliser;

    #region L'&eacute;tape et les &eacute;tats de la fiche

    /// <summary>
    /// The setter only raises the derived step flags when the value really changed, so setting the
    /// same step twice notifies nothing.
    /// </summary>
    public EtapeDeLaFiche Etape
    {
        get => _etape;
        private set
        {
            if (SetProperty(ref _etape, value))
            {
                OnPropertyChanged(nameof(EnVerification));
                OnPropertyChanged(nameof(EnSaisie));
                OnPropertyChanged(nameof(EnvoiEnCours));
                OnPropertyChanged(nameof(Recue));
                OnPropertyChanged(nameof(EnRepli));
                OnPropertyChanged(nameof(AnnulerVisible));
                OnPropertyChanged(nameof(FermerVisible));
            }
        }
    }

    /// <summary>Le sondage du support ne s&rsquo;est pas encore r&eacute;pondu.</summary>
    public bool EnVerification => Etape == EtapeDeLaFiche.Verification;

    /// <summary>
    /// Envoi counts as editing so the fields stay on screen while a send is in flight.
    /// </summary>
    public bool EnSaisie => Etape is EtapeDeLaFiche.Saisie or EtapeDeLaFiche.Envoi;

    public bool EnvoiEnCours => Etape == EtapeDeLaFiche.Envoi;
    public bool Recue => Etape == EtapeDeLaFiche.Recue;
    public bool EnRepli => Etape == EtapeDeLaFiche.Repli;

    public RaisonDuRepli Raison => _raison;

    /// <summary>
    /// AnnulerVisible and FermerVisible are complements for the Connexion gate: cancel while the
    /// form is editable, close on the verification, receipt and fallback steps.
    /// </summary>
    public bool AnnulerVisible => _porte == PorteDuSupport.Connexion && EnSaisie;

    public bool FermerVisible => _porte == PorteDuSupport.Connexion && !EnSaisie;

    public bool RetourALaConnexionVisible => _porte == PorteDuSupport.Connexion;

    #endregion

    #region Le compte du joueur

    /// <summary>Un compte est connect&eacute; : la fiche peut l&rsquo;y joindre.</summary>
    public bool PeutRelier => _jetonDuCompte is not null;

    public bool SansCompte => !PeutRelier;

    /// <summary>
    /// Stored on the draft rather than in a field; it notifies only on a real change.
    /// </summary>
    public bool RelierAuCompte
    {
        get => _brouillon.RelierAuCompte;
        set
        {
            if (_brouillon.RelierAuCompte == value)
            {
                return;
            }

            _brouillon.RelierAuCompte = value;
            OnPropertyChanged();
        }
    }

    #endregion

    #region Les champs

    public string Adresse
    {
        get => _brouillon.Adresse;
        // The change test runs before the write, so it compares the old draft value with the
        // incoming one, null counting as empty.
        set => Changer(ChampDeLaFiche.Adresse, () => _brouillon.Adresse = value ?? string.Empty, _brouillon.Adresse != (value ?? string.Empty));
    }

    public bool AutreAdresse
    {
        get => _brouillon.AutreAdresse;
        // Tied to the Reponse field, so toggling the other-address box also drops any server
        // refusal of the reply address.
        set => Changer(ChampDeLaFiche.Reponse, () => _brouillon.AutreAdresse = value, _brouillon.AutreAdresse != value);
    }

    public string AdresseDeReponse
    {
        get => _brouillon.AdresseDeReponse;
        set => Changer(ChampDeLaFiche.Reponse, () => _brouillon.AdresseDeReponse = value ?? string.Empty, _brouillon.AdresseDeReponse != (value ?? string.Empty));
    }

    public string Pseudo
    {
        get => _brouillon.Pseudo;
        set => Changer(ChampDeLaFiche.Pseudo, () => _brouillon.Pseudo = value ?? string.Empty, _brouillon.Pseudo != (value ?? string.Empty));
    }

    public string IdentifiantDuCompte
    {
        get => _brouillon.IdentifiantDuCompte;
        set => Changer(ChampDeLaFiche.Identifiant, () => _brouillon.IdentifiantDuCompte = value ?? string.Empty, _brouillon.IdentifiantDuCompte != (value ?? string.Empty));
    }

    public string TexteDuMessage
    {
        get => _brouillon.Message;
        set => Changer(ChampDeLaFiche.Message, () => _brouillon.Message = value ?? string.Empty, _brouillon.Message != (value ?? string.Empty));
    }

    /// <summary>
    /// Les sujets propos&eacute;s ; la liste ne change jamais.
    /// </summary>
    public IReadOnlyList<SujetDeLaFiche> Sujets { get; }

    public string? Sujet
    {
        get => _brouillon.Sujet;
        // Ordinal comparison; on a real change every subject entry is signalled so each one can
        // refresh against the new Sujet, then the error texts are refreshed.
        set
        {
            if (string.Equals(_brouillon.Sujet, value, StringComparison.Ordinal))
            {
                return;
            }

            _brouillon.Sujet = value;
            OnPropertyChanged();

            foreach (var item in Sujets)
            {
                item.Signaler();
            }

            NotifierLesErreurs();
        }
    }

    /// <summary>
    /// L&rsquo;aide de l&rsquo;adresse, ou ce qui y cloche.
    /// </summary>
    public string AideDeLAdresse => AdresseEnErreur ? ErreurDeLAdresse : Localizer.Translate("demandes-support-aide-adresse");

    /// <summary>
    /// Before the first attempt only a server refusal shows. After it, an empty or blank address
    /// gives the missing-address text, and an address the local judge refuses gives the
    /// invalid-address text.
    /// </summary>
    public string ErreurDeLAdresse
    {
        get
        {
            if (_tentative && string.IsNullOrWhiteSpace(Adresse))
            {
                return Localizer.Translate("demandes-support-erreur-adresse-manquante");
            }

            if (_tentative && FormulaireDuSupport.JugerLAdresse(Adresse) != RefusDuFormulaire.Aucun
                || _refusDuServeur.ContainsKey(ChampDeLaFiche.Adresse))
            {
                return Localizer.Translate("demandes-support-erreur-adresse-invalide");
            }

            return string.Empty;
        }
    }

    public bool AdresseEnErreur => ErreurDeLAdresse.Length > 0;

    /// <summary>
    /// Asks the reply judge with no reply address at all: if the main address is itself valid yet
    /// the judge still answers AdresseDeReponseRequise, a separate reply address is mandatory. An
    /// invalid main address makes this false, so the reply field is not forced open for a broken
    /// address.
    /// </summary>
    public bool ReponseExigee =>
        FormulaireDuSupport.JugerLAdresse(Adresse) == RefusDuFormulaire.Aucun
        && FormulaireDuSupport.JugerLaReponse(Adresse, null, default) == RefusDuFormulaire.AdresseDeReponseRequise;

    public bool ChampDeLaReponseVisible => AutreAdresse || ReponseExigee;

    /// <summary>
    /// Priority order: a reply error first, then the reason a reply is required, then the generic
    /// help.
    /// </summary>
    public string AideDeLaReponse
    {
        get
        {
            if (ReponseEnErreur)
            {
                return ErreurDeLaReponse;
            }

            return ReponseExigee ? PourquoiLaReponseEstExigee() : Localizer.Translate("demandes-support-aide-reponse");
        }
    }

    /// <summary>
    /// While the reply field is hidden no error is reported, even if a server refusal is stored. A
    /// stored server refusal shows even before any attempt; the local checks only count after one.
    /// Example: after an attempt, with the box ticked, an empty reply and no requirement, the
    /// missing-reply text appears.
    /// </summary>
    public string ErreurDeLaReponse
    {
        get
        {
            if (!ChampDeLaReponseVisible)
            {
                return string.Empty;
            }

            if (_refusDuServeur.TryGetValue(ChampDeLaFiche.Reponse, out var refusDuServeur))
            {
                return MessageDuRefus(refusDuServeur);
            }

            if (!_tentative)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(AdresseDeReponse))
            {
                var refus = FormulaireDuSupport.JugerLaReponse(Adresse, AdresseDeReponse, default);
                return refus == RefusDuFormulaire.Aucun ? string.Empty : MessageDuRefus(refus);
            }

            if (ReponseExigee)
            {
                return PourquoiLaReponseEstExigee();
            }

            return AutreAdresse ? Localizer.Translate("demandes-support-erreur-reponse-manquante") : string.Empty;
        }
    }

    public bool ReponseEnErreur => ErreurDeLaReponse.Length > 0;

    public string ErreurDuPseudo
    {
        // Both a local and a server refusal map to the same PseudoInvalide text with the length
        // bounds, whatever exact refusal the judge returned.
        get => _tentative && FormulaireDuSupport.JugerLePseudo(Pseudo) != RefusDuFormulaire.Aucun
            || _refusDuServeur.ContainsKey(ChampDeLaFiche.Pseudo)
            ? MessageDuRefus(RefusDuFormulaire.PseudoInvalide)
            : string.Empty;
    }

    public bool PseudoEnErreur => ErreurDuPseudo.Length > 0;

    public string ErreurDeLIdentifiant
    {
        // Same shape as the pseudo: the local check after an attempt, or a stored server refusal,
        // yields one fixed text.
        get => _tentative && FormulaireDuSupport.JugerLIdentifiantDuCompte(IdentifiantDuCompte) != RefusDuFormulaire.Aucun
            || _refusDuServeur.ContainsKey(ChampDeLaFiche.Identifiant)
            ? MessageDuRefus(RefusDuFormulaire.IdentifiantDuCompteInvalide)
            : string.Empty;
    }

    public bool IdentifiantEnErreur => ErreurDeLIdentifiant.Length > 0;

    /// <summary>
    /// &Agrave; quoi il sert, ou ce qu&rsquo;il faut corriger.
    /// </summary>
    public string AideDeLIdentifiant
    {
        get
        {
            if (IdentifiantEnErreur)
            {
                return ErreurDeLIdentifiant;
            }

            return IdDeJoueurDuCompte is null
                ? Localizer.Translate("demandes-support-identifiant")
                : Localizer.TranslateFormat(Loc.DemandesSupportIdentifiantVide, new object[] { IdDeJoueurDuCompte });
        }
    }

    public string ErreurDuSujet
    {
        // Only a null subject counts, and only after an attempt.
        get => _tentative && Sujet is null ? Localizer.Translate("demandes-support-erreur-sujet-manquant") : string.Empty;
    }

    public bool SujetEnErreur => ErreurDuSujet.Length > 0;

    public string ErreurDuMessage
    {
        // A server refusal takes precedence and shows even before any attempt; the local judgement
        // is recomputed on every read but surfaces only after one.
        get
        {
            if (_refusDuServeur.TryGetValue(ChampDeLaFiche.Message, out var refusDuServeur))
            {
                return MessageDuRefus(refusDuServeur);
            }

            var refus = FormulaireDuSupport.JugerLeMessage(TexteDuMessage);
            return _tentative && refus != RefusDuFormulaire.Aucun
                ? MessageDuRefus(refus)
                : string.Empty;
        }
    }

    public bool MessageEnErreur => ErreurDuMessage.Length > 0;

    /// <summary>
    /// The count is taken on the text after FormulaireDuSupport.Nettoyer and shown over
    /// MessageLongueurMaximale.
    /// </summary>
    public string CompteDuMessage
    {
        get => Localizer.TranslateFormat(Loc.DemandesSupportMessageCompteur,
                          new object[] { FormulaireDuSupport.Nettoyer(TexteDuMessage).Length, FormulaireDuSupport.MessageLongueurMaximale });
    }

    /// <summary>
    /// Uses the same cleaned length and ignores _tentative, so the over-length state shows live
    /// while typing.
    /// </summary>
    public bool MessageTropLong => FormulaireDuSupport.Nettoyer(TexteDuMessage).Length > FormulaireDuSupport.MessageLongueurMaximale;

    public string TexteDesVersions
    {
        get
        {
            // A version that VersionLisible cannot render falls back to a translated placeholder;
            // the same fallback applies to the game version below.
            var versionDuLauncher = FormulaireDuSupport.VersionLisible(StringTable.CachedString67())
                ?? Localizer.Translate(StringTable.StringSlot1037());
            // The two-version text is used only when a game version was passed to the constructor.
            return _versionDuJeu is null
                ? Localizer.TranslateFormat(Loc.DemandesSupportVersions, new object[] { versionDuLauncher })
                : Localizer.TranslateFormat(Loc.DemandesSupportVersionsComplete, new object[]
                {
                    versionDuLauncher,
                    FormulaireDuSupport.VersionLisible(_versionDuJeu) ?? Localizer.Translate(StringTable.StringSlot1037()),
                });
        }
    }

    public bool DroitEnFrancais => RightKey.Support.EnFrancaisFauteDeRelecture;

    /// <summary>
    /// Reads the fields captured in Traiter, which raises this property itself because it does not
    /// depend on the draft.
    /// </summary>
    public string TexteDeLaReception => Localizer.TranslateFormat(Loc.DemandesSupportEnvoyeMessage, new object[] { _recueLe.ToLocalTime().DateTime, _adresseDeLaReponse });

    public string AdresseDuSupport => Loc.SupportAdresse;

    // La raison du repli, r&eacute;&eacute;crite en clair.
    public string TexteDuRepli => _raison switch
    {
        RaisonDuRepli.Ferme => Localizer.Translate(Loc.DemandesSupportFerme),
        RaisonDuRepli.Sature => Localizer.Translate(Loc.DemandesSupportSature),
        RaisonDuRepli.Injoignable => Localizer.Translate(Loc.DemandesSupportInjoignable),
        RaisonDuRepli.TropDeMessages => _attente is { } a
            ? Localizer.TranslateFormat(Loc.DemandesSupportTropDeMessages, new object[] { DurationFormatter.FormatDuration(a.TotalSeconds) })
            : Localizer.Translate(Loc.DemandesSupportTropDeMessagesSansAttente),
        RaisonDuRepli.PasParti => Localizer.Translate(Loc.DemandesSupportPasParti),
        _ => Localizer.Translate(Loc.DemandesSupportAutre),
    };

    /// <summary>
    /// Ferme and TropDeMessages are excluded, so retrying is offered only when waiting or resending
    /// could change the result.
    /// </summary>
    public bool ReessaiPossible => _raison is RaisonDuRepli.Sature or RaisonDuRepli.Injoignable
        or RaisonDuRepli.PasParti or RaisonDuRepli.Autre;

    public bool RetourAuMessagePossible => _repliDUnEnvoi;

    /// <summary>
    /// Notified from NotifierLesErreurs and Replier, since it follows the draft's emptiness.
    /// </summary>
    public bool CopierMonMessagePossible => !_brouillon.Vide;

    public bool AdresseCopiee
    {
        get => _adresseCopiee;
        private set => SetProperty(ref _adresseCopiee, value);
    }

    public bool CopieRefusee
    {
        get => _copieRefusee;
        private set => SetProperty(ref _copieRefusee, value);
    }

    public bool MessageCopie
    {
        get => _messageCopie;
        private set => SetProperty(ref _messageCopie, value);
    }

    public bool CopieDuMessageRefusee
    {
        get => _copieDuMessageRefusee;
        private set => SetProperty(ref _copieDuMessageRefusee, value);
    }

    public bool DiscordMuet
    {
        get => _discordMuet;
        private set => SetProperty(ref _discordMuet, value);
    }

    public bool SiteMuet
    {
        get => _siteMuet;
        private set => SetProperty(ref _siteMuet, value);
    }

    #endregion

    #region Les flux

    /// <summary>
    /// Sonde le support avant d&rsquo;offrir un seul champ &agrave; remplir.
    /// </summary>
    public async Task SonderAsync()
    {
        // The waiting step is set before the await so the view shows the check in progress. The
        // continuations stay on the captured context so property changes are raised there.
        Etape = EtapeDeLaFiche.Verification;

        var etat = _auth is null
            ? EtatDuSupport.Injoignable
            : await _auth.ApercevoirAsync().ConfigureAwait(true);

        switch (etat)
        {
            case EtatDuSupport.Ouvert:
                Etape = EtapeDeLaFiche.Saisie;
                ChampAFocaliser?.Invoke(this, ChampDeLaFiche.Adresse);
                break;

            case EtatDuSupport.Ferme:
                Replier(RaisonDuRepli.Ferme, false);
                break;

            case EtatDuSupport.Sature:
                Replier(RaisonDuRepli.Sature, false);
                break;

            // Any state other than open, closed or saturated falls back as unreachable; the false
            // flag makes a later retry probe again instead of sending.
            default:
                Replier(RaisonDuRepli.Injoignable, false);
                break;
        }
    }

    [RelayCommand]
    public async Task EnvoyerAsync()
    {
        // This guard also blocks a second send while one is in flight, since the step is then
        // Envoi.
        if (Etape != EtapeDeLaFiche.Saisie)
        {
            return;
        }

        // Turning on _tentative before notifying makes every error getter start reporting local
        // faults; the focus goes to the first faulty field and nothing is sent.
        _tentative = true;
        NotifierLesErreurs();

        if (PremierChampFautif() is { } fautif)
        {
            ChampAFocaliser?.Invoke(this, fautif);
            return;
        }

        var reponse = ReponseQuiPart();
        // A blank reply address or pseudo is sent as null rather than as an empty string.
        string? pseudo = string.IsNullOrWhiteSpace(Pseudo) ? null : Pseudo;
        var identifiant = FormulaireDuSupport.IdentifiantDuCompteLisible(IdentifiantDuCompte);

        // Sujet is non-null here because a missing subject would have stopped the send above; the
        // first argument is built by the draft from the same values being sent.
        var demande = new DemandeAuSupport(
            _brouillon.RegisterRequest(Sujet, Adresse, reponse, pseudo, identifiant, TexteDuMessage).ToString(), Sujet, Adresse,
            reponse, pseudo, TexteDuMessage,
            Localizer.Langue, StringTable.CachedString67(), _versionDuJeu, identifiant);

        // Switched before any await, which keeps the fields visible but blocks re-entry through
        // the guard above.
        Etape = EtapeDeLaFiche.Envoi;

        string? jeton = null;

        if (PeutRelier && RelierAuCompte)
        {
            // If no token can be read, the send stops with a fallback marked as coming from a
            // send, so the player can go back to the message.
            var obtention = await AuthService.ObtenirAutomatiquementAsync(_jetonDuCompte!).ConfigureAwait(true);

            if (!obtention.Lue)
            {
                // Plus de session : on ne bascule pas en envoi anonyme sous le nez du joueur.
                Replier(RaisonDuRepli.Autre, true);
                return;
            }

            jeton = obtention.Jeton;
        }

        var issue = await EnvoyerUneFoisAsync(demande, jeton).ConfigureAwait(true);

        // One anonymous resend happens only when a server error follows a send that carried a
        // token; other outcomes are handled as they are.
        if (issue.Nature == NatureDeLIssue.ErreurDuServeur && !string.IsNullOrEmpty(jeton))
        {
            issue = await EnvoyerUneFoisAsync(demande, null).ConfigureAwait(true);
        }

        // The receipt shows the reply address when one was sent, otherwise the trimmed main
        // address.
        Traiter(issue, reponse ?? Adresse.Trim());
    }

    [RelayCommand]
    public void Fermer() => _fermer();

    [RelayCommand]
    public void EcrireUnAutreMessage()
    {
        // Clears the attempt and the stored refusals so the new form starts with no errors; the
        // draft itself was already reset on reception.
        _tentative = false;
        _refusDuServeur.Clear();
        Etape = EtapeDeLaFiche.Saisie;
        NotifierLesChamps();
        ChampAFocaliser?.Invoke(this, ChampDeLaFiche.Adresse);
    }

    [RelayCommand]
    public void RevenirAuMessage()
    {
        // Keeps _tentative and the stored refusals, so the errors the player saw before are still
        // shown.
        Etape = EtapeDeLaFiche.Saisie;
        ChampAFocaliser?.Invoke(this, ChampDeLaFiche.Message);
    }

    [RelayCommand]
    public async Task ReessayerAsync()
    {
        // A fallback from the probe retries by probing again.
        if (!_repliDUnEnvoi)
        {
            await SonderAsync().ConfigureAwait(true);
            return;
        }

        // Back to Saisie first, because EnvoyerAsync returns at once from any other step.
        Etape = EtapeDeLaFiche.Saisie;
        await EnvoyerAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    public async Task CopierLAdresseAsync()
    {
        // Ce qui n&rsquo;entre pas dans le presse-papiers ne doit pas se montrer comme entr&eacute;.
        bool ecrit = await CopierLeTexte(AdresseDuSupport).ConfigureAwait(true);
        // After every copy exactly one of the two flags is true.
        AdresseCopiee = ecrit;
        CopieRefusee = !ecrit;
    }

    [RelayCommand]
    public async Task CopierMonMessageAsync()
    {
        // Copies the composed message, including the versions and the reply address that would be
        // sent, so the player can pass it on another way.
        bool ecrit = await CopierLeTexte(_brouillon.BuildMessage(StringTable.CachedString67(), _versionDuJeu, ReponseQuiPart())).ConfigureAwait(true);
        MessageCopie = ecrit;
        CopieDuMessageRefusee = !ecrit;
    }

    [RelayCommand]
    public async Task RejoindreLeDiscordAsync()
    {
        // The page is opened only if the address parses as absolute and passes IsTrustedUri;
        // otherwise the browser is never called and the muted flag is set.
        bool ouvert = Uri.TryCreate(StringTable.GetString4212(), UriKind.Absolute, out var discord) && LauncherConstants.IsTrustedUri(discord)
            && await OuvrirLaPage(discord).ConfigureAwait(true);

        DiscordMuet = !ouvert;
    }

    /// <summary>
    /// Ouvre la page de confidentialit&eacute; dans la langue s&eacute;lectionn&eacute;e.
    /// </summary>
    [RelayCommand]
    public async Task LireLaConfidentialiteAsync()
    {
        var page = SitePages.PageUri(PageDuSite.Confidentialite, Localizer.Langue);
        // Same short-circuit: only a page recognised by IsSitePage is handed to the browser.
        var ouvert = SitePages.IsSitePage(page) && await OuvrirLaPage(page).ConfigureAwait(true);

        SiteMuet = !ouvert;
    }

    #endregion

    /// <summary>
    /// Subject entries are signalled after the base retranslation so their labels pick up the new
    /// language.
    /// </summary>
    public override void Retraduire()
    {
        base.Retraduire();

        foreach (var item in Sujets)
        {
            item.Signaler();
        }
    }

    /// <summary>
    /// Appel&eacute; par l&rsquo;entr&eacute;e de chaque sujet.
    /// </summary>
    internal void Choisir(string code) => Sujet = code;

    /// <summary>
    /// Un envoi, sans le rejeu du jeton obsol&egrave;te.
    /// </summary>
    private async Task<SupportIssue> EnvoyerUneFoisAsync(DemandeAuSupport demande, string? jeton)
    {
        return _auth is null
            ? new(NatureDeLIssue.Injoignable)
            : await _auth.EnvoyerUneDemandeAuSupportAsync(demande, jeton).ConfigureAwait(true);
    }

    /// <summary>
    /// Maps a send outcome to the next step. On Recue the draft is reset, the attempt and refusals
    /// are cleared, the fields and the receipt text are notified, and only then does the step
    /// switch, so the receipt appears with its final text.
    /// </summary>
    private void Traiter(SupportIssue issue, string adresseDeLaReponse)
    {
        switch (issue.Nature)
        {
            case NatureDeLIssue.Recue:
                _recueLe = issue.RecueLe ?? _horloge.GetUtcNow();
                _adresseDeLaReponse = adresseDeLaReponse;
                _brouillon.Reset();
                _tentative = false;
                _refusDuServeur.Clear();
                NotifierLesChamps();
                OnPropertyChanged(nameof(TexteDeLaReception));
                Etape = EtapeDeLaFiche.Recue;
                break;

            // Only a refusal whose code names a known field lands here; an unknown or missing code
            // falls through to the default fallback.
            case NatureDeLIssue.Refusee when ChampDuCode(issue.Code) is { } champ:
                // La r&eacute;ponse peut &ecirc;tre refus&eacute;e alors que son champ
                // n&rsquo;&eacute;tait pas ouvert : on l&rsquo;ouvre.
                if (champ.champ == ChampDeLaFiche.Reponse && !ChampDeLaReponseVisible)
                {
                    // Written straight to the draft rather than through the setter, which would go
                    // through Changer; the field is opened before the refusal is stored, because
                    // ErreurDeLaReponse stays empty while the field is hidden.
                    _brouillon.AutreAdresse = true;
                    OnPropertyChanged(nameof(AutreAdresse));
                }

                // A later refusal of the same field overwrites the earlier one; the form returns
                // to editing with the focus on that field.
                _refusDuServeur[champ.champ] = champ.refus;
                Etape = EtapeDeLaFiche.Saisie;
                NotifierLesErreurs();
                ChampAFocaliser?.Invoke(this, champ.champ);
                break;

            case NatureDeLIssue.Fermee:
                Replier(RaisonDuRepli.Ferme, true);
                break;

            case NatureDeLIssue.TropDeMessages:
                _attente = issue.Attente;
                Replier(RaisonDuRepli.TropDeMessages, true);
                break;

            case NatureDeLIssue.Saturee:
                Replier(RaisonDuRepli.Sature, true);
                break;

            // An unreachable server during a send is reported as not sent, which still allows a
            // retry that resends the message.
            case NatureDeLIssue.Injoignable:
                Replier(RaisonDuRepli.PasParti, true);
                break;

            default:
                Replier(RaisonDuRepli.Autre, true);
                break;
        }
    }

    /// <summary>
    /// Clears the copy feedback so a new fallback screen never shows an old result, and raises
    /// every reason-dependent property before switching the step.
    /// </summary>
    private void Replier(RaisonDuRepli raison, bool depuisUnEnvoi)
    {
        _raison = raison;
        _repliDUnEnvoi = depuisUnEnvoi;
        AdresseCopiee = false;
        CopieRefusee = false;
        MessageCopie = false;
        CopieDuMessageRefusee = false;
        OnPropertyChanged(nameof(Raison));
        OnPropertyChanged(nameof(TexteDuRepli));
        OnPropertyChanged(nameof(ReessaiPossible));
        OnPropertyChanged(nameof(RetourAuMessagePossible));
        OnPropertyChanged(nameof(CopierMonMessagePossible));
        Etape = EtapeDeLaFiche.Repli;
    }

    /// <summary>
    /// A reply typed in a field that is now hidden is ignored; a kept reply is trimmed.
    /// </summary>
    private string? ReponseQuiPart()
    {
        if (!ChampDeLaReponseVisible || string.IsNullOrWhiteSpace(AdresseDeReponse))
        {
            return null;
        }

        return AdresseDeReponse.Trim();
    }

    /// <summary>
    /// Le premier champ non conforme dans l&rsquo;ordre de la fiche, ou rien.
    /// </summary>
    private ChampDeLaFiche? PremierChampFautif()
    {
        if (AdresseEnErreur)
        {
            return ChampDeLaFiche.Adresse;
        }

        if (ReponseEnErreur)
        {
            return ChampDeLaFiche.Reponse;
        }

        if (PseudoEnErreur)
        {
            return ChampDeLaFiche.Pseudo;
        }

        if (IdentifiantEnErreur)
        {
            return ChampDeLaFiche.Identifiant;
        }

        if (SujetEnErreur)
        {
            return ChampDeLaFiche.Sujet;
        }

        return MessageEnErreur ? ChampDeLaFiche.Message : null;
    }

    /// <summary>
    /// Le champ que le code d&rsquo;une fiche refus&eacute;e nomme, ou rien.
    /// </summary>
    private static (ChampDeLaFiche champ, RefusDuFormulaire refus)? ChampDuCode(string? code) => code switch
    {
        null => null,
        _ when code == StringTable.StringSlot954() => (ChampDeLaFiche.Adresse, RefusDuFormulaire.AdresseInvalide),
        _ when code == StringTable.StringSlot955() => (ChampDeLaFiche.Reponse, RefusDuFormulaire.AdresseDeReponseInvalide),
        _ when code == StringTable.StringSlot956() => (ChampDeLaFiche.Reponse, RefusDuFormulaire.AdresseDeReponseDeNosDomaines),
        _ when code == StringTable.StringSlot957() => (ChampDeLaFiche.Reponse, RefusDuFormulaire.AdresseDeReponseRequise),
        _ when code == StringTable.StringSlot958() => (ChampDeLaFiche.Pseudo, RefusDuFormulaire.PseudoInvalide),
        _ when code == StringTable.StringSlot959() => (ChampDeLaFiche.Identifiant, RefusDuFormulaire.IdentifiantDuCompteInvalide),
        _ when code == StringTable.StringSlot960() => (ChampDeLaFiche.Message, RefusDuFormulaire.MessageTropCourt),
        _ when code == StringTable.StringSlot961() => (ChampDeLaFiche.Message, RefusDuFormulaire.MessageTropLong),
        _ when code == StringTable.StringSlot962() => (ChampDeLaFiche.Message, RefusDuFormulaire.MessageTropDeLignes),
        _ => null,
    };

    /// <summary>
    /// Aucun and any unlisted refusal give an empty string, which the error getters treat as no
    /// error.
    /// </summary>
    private string MessageDuRefus(RefusDuFormulaire refus) => refus switch
    {
        RefusDuFormulaire.AdresseInvalide => Localizer.Translate("demandes-support-erreur-adresse-invalide"),
        RefusDuFormulaire.AdresseDeReponseInvalide => Localizer.Translate("demandes-support-erreur-reponse-chargee-refusee"),
        RefusDuFormulaire.AdresseDeReponseDeNosDomaines => Localizer.Translate("demandes-support-erreur-reponse-critere-absent"),
        RefusDuFormulaire.AdresseDeReponseRequise => PourquoiLaReponseEstExigee(),
        RefusDuFormulaire.PseudoInvalide => Localizer.TranslateFormat(Loc.DemandesSupportErreurPseudoInvalide,
            new object[] { FormulaireDuSupport.PseudoLongueurMinimale, FormulaireDuSupport.PseudoLongueurMaximale }),
        RefusDuFormulaire.IdentifiantDuCompteInvalide => Localizer.TranslateFormat(Loc.DemandesSupportErreurIdentifiantInvalide,
            new object[] { FormulaireDuSupport.IdentifiantDuCompteLongueur }),
        RefusDuFormulaire.MessageTropCourt => Localizer.TranslateFormat("demandes-support-erreur-message-manquant", new object[] { FormulaireDuSupport.MessageLongueurMinimale }),
        RefusDuFormulaire.MessageTropLong => Localizer.TranslateFormat(Loc.DemandesSupportErreurMessageTropLong, new object[] { FormulaireDuSupport.MessageLongueurMaximale }),
        RefusDuFormulaire.MessageTropDeLignes => Localizer.TranslateFormat(Loc.DemandesSupportErreurMessageTapage, new object[] { FormulaireDuSupport.MessageLignesAuPlus }),
        _ => string.Empty,
    };

    /// <summary>
    /// The text depends on whether AdresseStricte accepts the main address.
    /// </summary>
    private string PourquoiLaReponseEstExigee() =>
        !FormulaireDuSupport.AdresseStricte(Adresse)
            ? Localizer.Translate("demandes-support-reponse-exigee-adresse-chargee")
            : Localizer.Translate("demandes-support-reponse-exigee-adresse-stricte");

    /// <summary>
    /// CallerMemberName supplies the calling setter's property name. When nothing changed, no
    /// write, no refusal removal and no notification happen.
    /// </summary>
    private void Changer(ChampDeLaFiche champ, Action ecrire, bool change, [CallerMemberName] string? propriete = null)
    {
        if (!change)
        {
            return;
        }

        ecrire();

        // Un refus ne suit pas le champ qu&rsquo;on a corrig&eacute;.
        _refusDuServeur.Remove(champ);
        OnPropertyChanged(propriete);
        NotifierLesErreurs();
    }

    /// <summary>
    /// Used after a reset or a fresh start, when the draft changed behind the properties and the
    /// view must reread every field.
    /// </summary>
    private void NotifierLesChamps()
    {
        OnPropertyChanged(nameof(Adresse));
        OnPropertyChanged(nameof(AutreAdresse));
        OnPropertyChanged(nameof(AdresseDeReponse));
        OnPropertyChanged(nameof(Pseudo));
        OnPropertyChanged(nameof(IdentifiantDuCompte));
        OnPropertyChanged(nameof(TexteDuMessage));
        OnPropertyChanged(nameof(Sujet));
        OnPropertyChanged(nameof(RelierAuCompte));

        foreach (var item in Sujets)
        {
            item.Signaler();
        }

        NotifierLesErreurs();
    }

    /// <summary>
    /// Every error and help property is a computed getter with no backing field, so each one has to
    /// be raised by hand here after any change that can affect validation.
    /// </summary>
    private void NotifierLesErreurs()
    {
        OnPropertyChanged(nameof(AideDeLAdresse));
        OnPropertyChanged(nameof(ErreurDeLAdresse));
        OnPropertyChanged(nameof(AdresseEnErreur));
        OnPropertyChanged(nameof(ReponseExigee));
        OnPropertyChanged(nameof(ChampDeLaReponseVisible));
        OnPropertyChanged(nameof(AideDeLaReponse));
        OnPropertyChanged(nameof(ErreurDeLaReponse));
        OnPropertyChanged(nameof(ReponseEnErreur));
        OnPropertyChanged(nameof(ErreurDuPseudo));
        OnPropertyChanged(nameof(PseudoEnErreur));
        OnPropertyChanged(nameof(AideDeLIdentifiant));
        OnPropertyChanged(nameof(ErreurDeLIdentifiant));
        OnPropertyChanged(nameof(IdentifiantEnErreur));
        OnPropertyChanged(nameof(ErreurDuSujet));
        OnPropertyChanged(nameof(SujetEnErreur));
        OnPropertyChanged(nameof(ErreurDuMessage));
        OnPropertyChanged(nameof(MessageEnErreur));
        OnPropertyChanged(nameof(CompteDuMessage));
        OnPropertyChanged(nameof(MessageTropLong));
        OnPropertyChanged(nameof(CopierMonMessagePossible));
    }
}
