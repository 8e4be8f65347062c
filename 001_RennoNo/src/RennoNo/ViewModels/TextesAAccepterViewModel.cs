/*
 * Drives the screen where the player accepts legal texts. TexteAffiche wraps one document id: it
 * looks up the document in a language from AcceptanceStore, parses its Markdown into blocks, and
 * exposes the tab label, version line and language notice. TextesAAccepterViewModel builds one
 * TexteAffiche per store document and marks as new those still to be accepted. It selects the
 * first new one, or otherwise the first document, and keeps each tab's EstAffiche flag in step
 * with the selection. Accepter saves through TrySave and reports the result, while Quitter calls
 * the quit callback; only the first of the two takes effect. Retraduire re-reads the launcher
 * language and passes it down to every tab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Auth;
using Launcher;
using Launcher.Core;
using Localization;
using Resources;

namespace RennoNo.ViewModels;

/// <summary>
/// Un document présenté dans l’écran d’acceptation : il a un onglet, un texte
/// dans la langue du launcher, et s’il est nouveau on le signale au joueur.
/// </summary>
public sealed partial class TexteAffiche : ObservableObject
{
    private readonly AcceptanceStore _acceptation;
    /// <summary>
    /// The language requested by the last Choisir call. AvisDeLangue compares it with the language
    /// of the text actually found.
    /// </summary>
    private string _langue;

    [ObservableProperty]
    private bool _estAffiche;

    public TexteAffiche(AcceptanceStore acceptation, string id, bool nouveau, string langue)
    {
        _acceptation = acceptation ?? throw new ArgumentNullException(StringTable.StringSlot813());

        Id = id ?? throw new ArgumentNullException(StringTable.StringSlot814());
        Nouveau = nouveau;

        // Choisir fills Texte, Blocs and _langue, so all three are set once construction finishes.
        Choisir(langue);
    }

    public string Id
    {
        get;
    }

    public LegalDocument Texte
    {
        get;
        private set;
    }

    public bool Nouveau
    {
        get;
    }

    public IReadOnlyList<MarkdownBlock> Blocs
    {
        get;
        private set;
    }

    /// <summary>
    /// Picks between two labels by comparing Id with one fixed document id.
    /// </summary>
    public string Onglet =>
        Localizer.Translate(Id == StringTable.StringSlot815() ? StringTable.StringSlot817() : StringTable.StringSlot816());

    /// <summary>Numéro de version et date d’entrée en vigueur du texte affiché.</summary>
    public string LigneDeVersion =>
        Localizer.TranslateFormat(StringTable.StringSlot818(), Texte.Version, Texte.EnVigueurLe.ToDateTime(TimeOnly.MinValue));

    /// <summary>
    /// Avertissement affiché quand le texte n’est pas dans la langue attendue.
    /// </summary>
    public string AvisDeLangue
    {
        get
        {
            // The first test checks the found text against one fixed language. Only when that
            // passes does the second test compare it with the requested language. The result is
            // empty only when the text matches both.
            if (!string.Equals(Texte.Langue, StringTable.StringSlot819(), StringComparison.Ordinal))
                return Localizer.Translate(StringTable.StringSlot820());

            if (!string.Equals(Texte.Langue, _langue, StringComparison.Ordinal))
                return Localizer.Translate(StringTable.StringSlot821());

            return string.Empty;
        }
    }

    public void Retraduire(string langue)
    {
        Choisir(langue);
        // An empty property name notifies every property, so Texte, Blocs, Onglet, LigneDeVersion
        // and AvisDeLangue all refresh.
        OnPropertyChanged(string.Empty);
    }

    [MemberNotNull(nameof(Texte), nameof(Blocs), nameof(_langue))]
    private void Choisir(string langue)
    {
        ArgumentNullException.ThrowIfNull(langue, StringTable.CachedString172());

        _langue = langue;

        // Le texte n’est redécoupé que s’il a changé.
        LegalDocument texte = _acceptation.Find(Id, langue);
        // The existing blocks are reused only when Find returns the very same instance. The null
        // check covers the first call from the constructor, when nothing has been parsed yet. For
        // example, if switching language makes Find return the same object, no reparse happens.
        IReadOnlyList<MarkdownBlock> blocs = ReferenceEquals(texte, Texte) && Blocs is not null
            ? Blocs
            : MarkdownParser.Parse(texte.Contenu);

        Texte = texte;
        Blocs = blocs;
    }

}

/// <summary>
/// Affiche les textes juridiques à accepter et transmet la réponse du joueur.
/// </summary>
public sealed partial class TextesAAccepterViewModel : ViewModelBase
{
    private readonly AcceptanceStore _acceptation;
    private readonly Action<bool> _onAccepte;
    private readonly Action _onQuitter;

    private string _langue;

    [ObservableProperty]
    private TexteAffiche _affiche;

    /// <summary>
    /// Set by the first Accepter or Quitter, so only one answer reaches the callbacks. It is
    /// cleared again only when accepting throws.
    /// </summary>
    private bool _repondu;

    public TextesAAccepterViewModel(
        AcceptanceStore acceptation,
        Action<bool> onAccepte,
        Action onQuitter)
    {
        _acceptation = acceptation ?? throw new ArgumentNullException(StringTable.StringSlot813());
        _onAccepte = onAccepte ?? throw new ArgumentNullException(StringTable.OnAccepteParamName());
        _onQuitter = onQuitter ?? throw new ArgumentNullException(StringTable.OnQuitterParamName());

        // Passed to every tab and to TrySave; Retraduire updates it.
        _langue = Localizer.Langue;

        var aAccepter = acceptation.GetUnacceptedTexts();

        // When acceptances already exist, Titre and Introduction switch to their new-version
        // texts.
        NouvelleVersion = acceptation.HasAcceptances();

        // A document counts as new when its id matches, ordinally, the id of an unaccepted text.
        Textes = acceptation.Documents
            .Select(id => new TexteAffiche(
                acceptation,
                id,
                aAccepter.Any(a => string.Equals(a.Id, id, StringComparison.Ordinal)),
                _langue))
            .ToList();

        // With no documents, Textes[0] throws, so the store must list at least one.
        Affiche = Textes.FirstOrDefault(t => t.Nouveau) ?? Textes[0];
    }

    /// <summary>Les onglets.</summary>
    public IReadOnlyList<TexteAffiche> Textes
    {
        get;
    }

    /// <summary>Vrai en remettant une version des textes déjà acceptée à jour.</summary>
    public bool NouvelleVersion
    {
        get;
    }

    public string Titre =>
        Localizer.Translate(NouvelleVersion ? StringTable.NewVersionTitleKey() : StringTable.TitleKey());

    /// <summary>
    /// Texte d’introduction, différent pour une nouvelle version.
    /// </summary>
    public string Introduction =>
        Localizer.Translate(NouvelleVersion ? StringTable.NewVersionIntroductionKey() : StringTable.IntroductionKey());

    [RelayCommand]
    public void Afficher(TexteAffiche? texte)
    {
        // A null parameter is ignored and the current selection stays.
        if (texte is not null)
            Affiche = texte;
    }

    [RelayCommand]
    public void Accepter()
    {
        if (_repondu)
            return;

        _repondu = true;

        try
        {
            // The result of TrySave for the current language goes straight to the owner. A false
            // result still counts as the player's answer and is not retried here.
            _onAccepte(_acceptation.TrySave(_langue));
        }
        catch
        {
            // L’acceptation a échoué : on peut redemander.
            _repondu = false;

            throw;
        }
    }

    [RelayCommand]
    public void Quitter()
    {
        if (_repondu)
            return;

        _repondu = true;
        // The flag is set before the callback runs, so a later Accepter is ignored. Unlike
        // Accepter, nothing clears the flag if this callback throws.
        _onQuitter();
    }

    public override void Retraduire()
    {
        // The language is refreshed first so that the tabs and any later TrySave use it, and
        // base.Retraduire runs last.
        _langue = Localizer.Langue;

        foreach (TexteAffiche texte in Textes)
            texte.Retraduire(_langue);

        base.Retraduire();
    }

    partial void OnAfficheChanged(TexteAffiche? oldValue, TexteAffiche newValue)
    {
        // Only the selected tab keeps EstAffiche true. On the first assignment in the constructor,
        // oldValue is null.
        if (oldValue is not null)
            oldValue.EstAffiche = false;

        if (newValue is not null)
            newValue.EstAffiche = true;
    }
}
