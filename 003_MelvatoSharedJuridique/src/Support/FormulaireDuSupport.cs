using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Melvato.Shared.Juridique.Support;

/// <summary>
/// Les regles du formulaire du support : jugement de la demande et nettoyage de ses champs.
/// </summary>
public static class FormulaireDuSupport
{
    /// <summary>L'adresse de reponse, ou celle du compte qui en tient lieu, court 6 caracteres au moins.</summary>
    public const int AdresseLongueurMinimale = 6;

    /// <summary>Limite d'une adresse de reponse, ou d'une adresse de compte, en caracteres.</summary>
    public const int AdresseLongueurMaximale = 254;

    /// <summary>La partie locale court 64 caracteres, et pas une de plus.</summary>
    public const int PartieLocaleLongueurMaximale = 64;

    /// <summary>Une etiquette du domaine court 63 caracteres, et pas une de plus.</summary>
    public const int EtiquetteLongueurMaximale = 63;

    /// <summary>Longueur minimale du pseudo en caracteres.</summary>
    public const int PseudoLongueurMinimale = 3;

    /// <summary>Limite du pseudo en caracteres.</summary>
    public const int PseudoLongueurMaximale = 20;

    /// <summary>Longueur minimale du message, en caracteres, apres nettoyage.</summary>
    public const int MessageLongueurMinimale = 20;

    /// <summary>Limite du message, en caracteres, apres nettoyage.</summary>
    public const int MessageLongueurMaximale = 2000;

    /// <summary>Limite du message en lignes, lignes vides comprises.</summary>
    public const int MessageLignesAuPlus = 60;

    /// <summary>Lignes vides de suite au plus dans le message.</summary>
    public const int LignesVidesDeSuiteAuPlus = 2;

    /// <summary>Limite de la version, en caracteres.</summary>
    public const int VersionLongueurMaximale = 32;

    /// <summary>Une version commence par 3 nombres au plus, separes de points.</summary>
    public const int VersionNombresAuPlus = 3;

    /// <summary>Les huit premiers caracteres du numero du compte, UUID sans tirets en majuscules.</summary>
    public const int IdentifiantDuCompteLongueur = 8;

    /// <summary>La langue du site en francais.</summary>
    public const string LangueFrancaise = "fr";

    /// <summary>La langue du site en anglais.</summary>
    public const string LangueAnglaise = "en";

    /// <summary>Toute autre langue.</summary>
    public const string LangueAutre = "autre";

    private const string SymbolesDeLaPartieLocale = "._%+-'";

    /// <summary>
    /// Juge la demande du support et la nettoie au passage.
    /// </summary>
    /// <param name="domainesInterditsEnPlus">Des domaines interdits pour la reponse, en plus de <see cref="NosDomaines"/>.</param>
    public static ResultatDuFormulaire Juger(
        DemandeAuSupport? demande,
        IReadOnlyCollection<string>? domainesInterditsEnPlus = null)
    {
        if (demande is null)
        {
            return ResultatDuFormulaire.Refuse(RefusDuFormulaire.DemandeIllisible);
        }

        if (!TryLireLIdentifiant(demande.IdDeLEnvoi, out var envoi))
        {
            return ResultatDuFormulaire.Refuse(RefusDuFormulaire.EnvoiInvalide);
        }

        var refus = JugerLAdresse(demande.Adresse);

        if (refus is RefusDuFormulaire.Aucun)
        {
            refus = JugerLaReponse(demande.Adresse, demande.AdresseDeReponse, domainesInterditsEnPlus);
        }

        if (refus is RefusDuFormulaire.Aucun)
        {
            refus = JugerLePseudo(demande.Pseudo);
        }

        if (refus is RefusDuFormulaire.Aucun)
        {
            refus = JugerLIdentifiantDuCompte(demande.IdentifiantDuCompte);
        }

        var message = Nettoyer(demande.Message);

        if (refus is RefusDuFormulaire.Aucun)
        {
            refus = JugerUnMessageNettoye(message);
        }

        if (refus is not RefusDuFormulaire.Aucun)
        {
            return ResultatDuFormulaire.Refuse(refus);
        }

        var adresse = demande.Adresse.Trim();
        var reponse = SansBlanc(demande.AdresseDeReponse);

        return ResultatDuFormulaire.Accepte(new DemandeNettoyee(
            IdDeLEnvoi: envoi,
            Sujet: SujetsDuSupport.Borner(demande.Sujet),
            Adresse: adresse,

            // Sans adresse de reponse, rien n'est copie : c'est l'adresse du compte qui sert.
            AdresseDeReponse: reponse,

            Pseudo: SansBlanc(demande.Pseudo),
            Message: message,

            Langue: Langue(demande.Langue),
            VersionDuLauncher: VersionLisible(demande.VersionDuLauncher),
            VersionDuJeu: VersionLisible(demande.VersionDuJeu),
            IdentifiantDuCompte: IdentifiantDuCompteLisible(demande.IdentifiantDuCompte)));
    }

    /// <summary>Dit ce qui fait trebucher l'adresse du compte, ou <see cref="RefusDuFormulaire.Aucun"/>.</summary>
    public static RefusDuFormulaire JugerLAdresse(string? adresse) =>
        AdresseDeCompteValide(adresse) ? RefusDuFormulaire.Aucun : RefusDuFormulaire.AdresseInvalide;

    /// <summary>Dit ce qui fait trebucher l'adresse de reponse, ou <see cref="RefusDuFormulaire.Aucun"/>.</summary>
    public static RefusDuFormulaire JugerLaReponse(
        string adresse,
        string? reponse,
        IReadOnlyCollection<string>? domainesInterditsEnPlus = null)
    {
        var reponseNette = SansBlanc(reponse);

        if (reponseNette is not null)
        {
            if (!AdresseStricte(reponseNette))
            {
                return RefusDuFormulaire.AdresseDeReponseInvalide;
            }

            return EstDeNosDomaines(reponseNette, domainesInterditsEnPlus)
                ? RefusDuFormulaire.AdresseDeReponseDeNosDomaines
                : RefusDuFormulaire.Aucun;
        }

        var adresseNette = SansBlanc(adresse);
        var inutilisable = adresseNette is null
            || !AdresseStricte(adresseNette)
            || EstDeNosDomaines(adresseNette, domainesInterditsEnPlus);

        return inutilisable ? RefusDuFormulaire.AdresseDeReponseRequise : RefusDuFormulaire.Aucun;
    }

    /// <summary>Le pseudo : rien s'il n'y en a pas, sinon un pseudo valide.</summary>
    public static RefusDuFormulaire JugerLePseudo(string? pseudo)
    {
        var net = SansBlanc(pseudo);

        return net is null || PseudoValide(net)
            ? RefusDuFormulaire.Aucun
            : RefusDuFormulaire.PseudoInvalide;
    }

    /// <summary>Le numero du compte : rien s'il n'y en a pas, sinon les huit premiers caracteres hexadecimaux.</summary>
    public static RefusDuFormulaire JugerLIdentifiantDuCompte(string? identifiant)
    {
        var net = SansBlanc(identifiant);

        return net is null || IdentifiantDuCompteLisible(net) is not null
            ? RefusDuFormulaire.Aucun
            : RefusDuFormulaire.IdentifiantDuCompteInvalide;
    }

    /// <summary>
    /// Le numero du compte en majuscules quand il tient en huit caracteres hexadecimaux, et rien d'autre ; nul sinon.
    /// </summary>
    public static string? IdentifiantDuCompteLisible(string? identifiant)
    {
        var net = SansBlanc(identifiant);

        if (net is null || net.Length != IdentifiantDuCompteLongueur)
        {
            return null;
        }

        foreach (var c in net)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return null;
            }
        }

        return net.ToUpperInvariant();
    }

    /// <summary>Le numero court du compte : les huit premiers caracteres de l'UUID, majuscules, sans tirets.</summary>
    public static string IdentifiantCourt(Guid compte) =>
        compte.ToString("N", CultureInfo.InvariantCulture)[..IdentifiantDuCompteLongueur].ToUpperInvariant();

    /// <summary>Juge le message tel qu'il sera apres nettoyage.</summary>
    public static RefusDuFormulaire JugerLeMessage(string message) => JugerUnMessageNettoye(Nettoyer(message));

    /// <summary>Verifie une adresse de compte, plus largement qu'une adresse de reponse : un seul arobas, rien d'invisible, un point dans le domaine.</summary>
    public static bool AdresseDeCompteValide(string? adresse)
    {
        var nette = SansBlanc(adresse);

        if (nette is null || nette.Length < AdresseLongueurMinimale || nette.Length > AdresseLongueurMaximale)
        {
            return false;
        }

        // Un seul arobas, ni en tete ni en queue.
        var separateur = nette.IndexOf('@', StringComparison.Ordinal);

        if (separateur <= 0 || separateur != nette.LastIndexOf('@') || separateur == nette.Length - 1)
        {
            return false;
        }

        // Pas de blanc ni d'invisible.
        foreach (var c in nette)
        {
            if (EstInvisibleOuBlanc(c))
            {
                return false;
            }
        }

        var domaine = nette.AsSpan(separateur + 1);

        for (var i = 1; i < domaine.Length - 1; i++)
        {
            if (domaine[i] == '.')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Verifie une adresse au format strict, longueur comprise : partie locale et domaine stricts, un seul arobas.
    /// </summary>
    public static bool AdresseStricte(string? adresse)
    {
        var nette = SansBlanc(adresse);

        if (nette is null || nette.Length < AdresseLongueurMinimale || nette.Length > AdresseLongueurMaximale)
        {
            return false;
        }

        var separateur = nette.IndexOf('@', StringComparison.Ordinal);

        return separateur > 0
            && separateur == nette.LastIndexOf('@')
            && PartieLocaleStricte(nette.AsSpan(0, separateur))
            && DomaineStrict(nette.AsSpan(separateur + 1));
    }

    /// <summary>Dit si l'adresse est sous l'un de nos domaines, ou de ceux donnes en plus, sous-domaines compris.</summary>
    public static bool EstDeNosDomaines(string adresse, IReadOnlyCollection<string>? domainesEnPlus = null)
    {
        ArgumentNullException.ThrowIfNull(adresse);

        var separateur = adresse.LastIndexOf('@');
        var domaine = Domaine(separateur < 0 ? adresse : adresse[(separateur + 1)..]);

        if (domaine.Length == 0)
        {
            return false;
        }

        foreach (var nom in NosDomaines.Concat(domainesEnPlus ?? []))
        {
            var connu = Domaine(nom);

            if (connu.Length == 0)
            {
                continue;
            }

            if (string.Equals(domaine, connu, StringComparison.Ordinal)
                || domaine.EndsWith("." + connu, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Nos propres domaines, qui ne servent jamais d'adresse de reponse.</summary>
    public static IReadOnlyList<string> NosDomaines { get; } = ["premier-titre.example", "second-titre.example"];

    /// <summary>Verifie le pseudo : 3 a 20 caracteres, lettres ascii, chiffres, trait d'union ou trait bas.</summary>
    public static bool PseudoValide(string? pseudo)
    {
        if (pseudo is null || pseudo.Length < PseudoLongueurMinimale || pseudo.Length > PseudoLongueurMaximale)
        {
            return false;
        }

        foreach (var c in pseudo)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Rend la version sans blancs autour si elle a la forme attendue, nul sinon : ce sont des valeurs ecrites, jamais comparees.</summary>
    public static string? VersionLisible(string? version)
    {
        var nette = version?.Trim();

        if (string.IsNullOrEmpty(nette) || nette.Length > VersionLongueurMaximale)
        {
            return null;
        }

        // Trois nombres au plus, separes de points.
        var curseur = ApresDesChiffres(nette, 0);
        var nombres = 1;

        while (curseur > 0 && curseur < nette.Length && nette[curseur] == '.')
        {
            if (++nombres > VersionNombresAuPlus)
            {
                return null;
            }

            curseur = ApresDesChiffres(nette, curseur + 1);
        }

        if (curseur < 0)
        {
            return null;
        }

        // Puis des suffixes, ouverts chacun par + ou - et un mot de lettres, chiffres ou traits bas.
        while (curseur < nette.Length)
        {
            var c = nette[curseur];

            if (c != '+' && c != '-')
            {
                return null;
            }

            var debut = curseur + 1;
            curseur = debut;

            while (curseur < nette.Length
                && (char.IsAsciiLetterOrDigit(nette[curseur]) || nette[curseur] == '_'))
            {
                curseur++;
            }

            if (curseur == debut)
            {
                return null;
            }

            // Un nombre apres chaque point qui suit le mot.
            while (curseur < nette.Length && nette[curseur] == '.')
            {
                curseur = ApresDesChiffres(nette, curseur + 1);

                if (curseur < 0)
                {
                    return null;
                }
            }
        }

        return nette;
    }

    /// <summary>Replie la langue en trois cas : fr, en, sinon autre.</summary>
    public static string Langue(string? langue) => langue switch
    {
        LangueFrancaise => LangueFrancaise,
        LangueAnglaise => LangueAnglaise,
        _ => LangueAutre,
    };

    /// <summary>
    /// Ramene le message a ce qui sera vraiment decompte, pour le juger et l'enregistrer ainsi : fins de ligne unifiees,
    /// tabulations en espaces, caracteres de controle et invisibles retires, forme C, lignes rangees.
    /// </summary>
    public static string Nettoyer(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return string.Empty;
        }

        var caracteres = new StringBuilder(message.Length);

        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];

            // Une paire de substitution complete passe entiere.
            if (char.IsHighSurrogate(c) && i + 1 < message.Length && char.IsLowSurrogate(message[i + 1]))
            {
                caracteres.Append(c).Append(message[i + 1]);
                i++;
                continue;
            }

            // Retour chariot, suivi ou non d'un saut de ligne, devient un saut de ligne.
            if (c == '\r')
            {
                caracteres.Append('\n');

                if (i + 1 < message.Length && message[i + 1] == '\n')
                {
                    i++;
                }

                continue;
            }

            AjouterUnCaractere(caracteres, c);
        }

        var texte = Normaliser(caracteres.ToString());

        return RangerLesLignes(texte);
    }

    /// <summary>Le code du refus, ou vide dans le cas aucun.</summary>
    public static string CodeDe(RefusDuFormulaire refus) => refus switch
    {
        RefusDuFormulaire.Aucun => string.Empty,
        RefusDuFormulaire.DemandeIllisible => ContratDuSupport.CodeDemandeIllisible,
        RefusDuFormulaire.EnvoiInvalide => ContratDuSupport.CodeEnvoiInvalide,
        RefusDuFormulaire.AdresseInvalide => ContratDuSupport.CodeAdresseInvalide,
        RefusDuFormulaire.AdresseDeReponseInvalide => ContratDuSupport.CodeAdresseDeReponseInvalide,
        RefusDuFormulaire.AdresseDeReponseDeNosDomaines => ContratDuSupport.CodeAdresseDeReponseDeNosDomaines,
        RefusDuFormulaire.AdresseDeReponseRequise => ContratDuSupport.CodeAdresseDeReponseRequise,
        RefusDuFormulaire.PseudoInvalide => ContratDuSupport.CodePseudoInvalide,
        RefusDuFormulaire.IdentifiantDuCompteInvalide => ContratDuSupport.CodeIdentifiantDuCompteInvalide,
        RefusDuFormulaire.MessageTropCourt => ContratDuSupport.CodeMessageTropCourt,
        RefusDuFormulaire.MessageTropLong => ContratDuSupport.CodeMessageTropLong,
        RefusDuFormulaire.MessageTropDeLignes => ContratDuSupport.CodeMessageTropDeLignes,
        _ => throw new ArgumentOutOfRangeException(nameof(refus), refus, "Refus inconnu du formulaire du support."),
    };

    /// <summary>Le message nettoye tient-il ses bornes de longueur et de lignes ?</summary>
    private static RefusDuFormulaire JugerUnMessageNettoye(string nettoye)
    {
        if (nettoye.Length < MessageLongueurMinimale)
        {
            return RefusDuFormulaire.MessageTropCourt;
        }

        if (nettoye.Length > MessageLongueurMaximale)
        {
            return RefusDuFormulaire.MessageTropLong;
        }

        return Lignes(nettoye) <= MessageLignesAuPlus
            ? RefusDuFormulaire.Aucun
            : RefusDuFormulaire.MessageTropDeLignes;
    }

    /// <summary>Ajoute un caractere au message : fins de ligne en saut de ligne, tabulation en espace, et rien de ce qui est retire.</summary>
    private static void AjouterUnCaractere(StringBuilder caracteres, char c)
    {
        switch (c)
        {
            case '\n':
            case '\u0085':
            case '\u2028':
            case '\u2029':
                caracteres.Append('\n');
                return;
            case '\t':
                caracteres.Append(' ');
                return;
        }

        if (!EstRetireDuMessage(c))
        {
            caracteres.Append(c);
        }
    }

    /// <summary>Ce qui se glisse en fraude a l'oeil (retournements, separateurs de mots invisibles) ou ne compte pour rien, et n'a rien a faire dans le message.</summary>
    private static bool EstRetireDuMessage(char c) =>
        char.IsSurrogate(c) || char.IsControl(c) || c is '\uFFFE' or '\uFFFF'
        || c is >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069'
        || c is '\u061C' or '\u200E' or '\u200F'
        || c is '\u200B' or '\u2060' or '\uFEFF';

    /// <summary>Le message tel qu'il sera enregistre et lu : en forme C, de sorte qu'une meme phrase n'existe qu'en une seule suite de caracteres.</summary>
    private static string Normaliser(string texte)
    {
        try
        {
            return texte.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return texte;
        }
    }

    /// <summary>Range le message ligne a ligne : blancs de fin de ligne retires, au plus deux lignes vides de suite, blancs de tete et de queue retires.</summary>
    private static string RangerLesLignes(string texte)
    {
        var lignes = texte.Split('\n');
        var rangees = new StringBuilder(texte.Length);
        var videDeSuite = 0;
        var premiere = true;

        foreach (var brute in lignes)
        {
            var ligne = brute.TrimEnd();

            videDeSuite = ligne.Length == 0 ? videDeSuite + 1 : 0;

            if (videDeSuite > LignesVidesDeSuiteAuPlus)
            {
                continue;
            }

            if (!premiere)
            {
                rangees.Append('\n');
            }

            rangees.Append(ligne);
            premiere = false;
        }

        return rangees.ToString().Trim();
    }

    /// <summary>Le decompte du message, en lignes.</summary>
    public static int Lignes(string nettoye)
    {
        ArgumentNullException.ThrowIfNull(nettoye);

        if (nettoye.Length == 0)
        {
            return 0;
        }

        var nombre = 1;

        foreach (var c in nettoye)
        {
            if (c == '\n')
            {
                nombre++;
            }
        }

        return nombre;
    }

    /// <summary>Le caractere est-il un blanc, un separateur ou un invisible ?</summary>
    private static bool EstInvisibleOuBlanc(char c)
    {
        if (char.IsWhiteSpace(c) || char.IsControl(c) || char.IsSurrogate(c))
        {
            return true;
        }

        var categorie = char.GetUnicodeCategory(c);

        return categorie is UnicodeCategory.SpaceSeparator
            or UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.Format;
    }

    /// <summary>Partie locale : 64 caracteres au plus, lettres ascii, chiffres et signes permis, points isoles ni en tete ni en queue.</summary>
    private static bool PartieLocaleStricte(ReadOnlySpan<char> partie)
    {
        if (partie.Length > PartieLocaleLongueurMaximale || partie.Length == 0)
        {
            return false;
        }

        if (partie[0] == '.' || partie[^1] == '.')
        {
            return false;
        }

        for (var i = 0; i < partie.Length; i++)
        {
            var c = partie[i];

            if (!char.IsAsciiLetterOrDigit(c) && !SymbolesDeLaPartieLocale.Contains(c, StringComparison.Ordinal))
            {
                return false;
            }

            if (c == '.' && partie[i - 1] == '.')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Domaine : 2 etiquettes strictes au moins.</summary>
    private static bool DomaineStrict(ReadOnlySpan<char> domaine)
    {
        var compte = 0;

        foreach (var etiquette in domaine.ToString().Split('.'))
        {
            if (!EtiquetteStricte(etiquette))
            {
                return false;
            }

            compte++;
        }

        return compte >= 2;
    }

    /// <summary>Une etiquette : 63 caracteres au plus, lettres ascii, chiffres et tirets, pas de tiret en tete ni en queue.</summary>
    private static bool EtiquetteStricte(string etiquette)
    {
        if (etiquette.Length > EtiquetteLongueurMaximale || etiquette.Length == 0)
        {
            return false;
        }

        if (etiquette[0] == '-' || etiquette[^1] == '-')
        {
            return false;
        }

        foreach (var c in etiquette)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Le domaine tel qu'il se lit : sans blancs autour, sans points en queue, lettres ascii en minuscules.</summary>
    private static string Domaine(string nom)
    {
        var detaille = nom.Trim().TrimEnd('.');
        var texte = new StringBuilder(detaille.Length);

        foreach (var c in detaille)
        {
            texte.Append(char.IsAsciiLetterUpper(c) ? (char)(c + ('a' - 'A')) : c);
        }

        return texte.ToString();
    }

    /// <summary>L'identifiant de l'envoi, si tant est qu'il en soit un : un GUID de 36 caracteres au format D, non vide.</summary>
    private static bool TryLireLIdentifiant(string? texte, out Guid identifiant)
    {
        identifiant = Guid.Empty;

        return texte is { Length: 36 }
            && Guid.TryParseExact(texte, "D", out identifiant)
            && identifiant != Guid.Empty;
    }

    /// <summary>Le texte sans blancs autour : nul s'il n'y a rien.</summary>
    private static string? SansBlanc(string? texte) => string.IsNullOrWhiteSpace(texte) ? null : texte.Trim();

    /// <summary>L'index qui suit une suite de chiffres a partir de l'index donne, ou -1 s'il n'y a aucun chiffre a sauter.</summary>
    private static int ApresDesChiffres(string texte, int debut)
    {
        var curseur = debut;

        while (curseur < texte.Length && char.IsAsciiDigit(texte[curseur]))
        {
            curseur++;
        }

        return curseur > debut ? curseur : -1;
    }
}

/// <summary>Le verdict du jugement du formulaire, et la demande nettoyee quand il n'y a pas de refus.</summary>
public sealed record ResultatDuFormulaire(RefusDuFormulaire Refus, DemandeNettoyee? Demande)
{
    /// <summary>Le verdict qui refuse.</summary>
    public static ResultatDuFormulaire Refuse(RefusDuFormulaire refus) => new(refus, null);

    /// <summary>Le verdict qui accepte, avec la demande nettoyee.</summary>
    public static ResultatDuFormulaire Accepte(DemandeNettoyee demande) => new(RefusDuFormulaire.Aucun, demande);

    /// <summary>Le code du refus, ou vide dans le cas aucun.</summary>
    public string Code => FormulaireDuSupport.CodeDe(Refus);
}

/// <summary>La demande du support telle qu'elle part, nettoyee.</summary>
/// <param name="IdDeLEnvoi">Le numero de l'envoi.</param>
/// <param name="Sujet">Un sujet que nous n'avons pas part en <see cref="SujetsDuSupport.Autre"/>.</param>
/// <param name="Adresse">L'adresse du compte, sans blancs autour.</param>
/// <param name="AdresseDeReponse">Nul quand le demandeur n'en a pas donne : l'adresse du compte sert alors.</param>
/// <param name="Pseudo">Le pseudo nettoye, ou rien s'il n'y en a pas.</param>
/// <param name="Message">Le message nettoye.</param>
/// <param name="Langue">La langue repliee en trois cas.</param>
/// <param name="VersionDuLauncher">La version lisible, ou rien.</param>
/// <param name="VersionDuJeu">La version lisible, ou rien.</param>
/// <param name="IdentifiantDuCompte">Les huit caracteres bien ecrits, ou rien.</param>
public sealed record DemandeNettoyee(
    Guid IdDeLEnvoi,
    string Sujet,
    string Adresse,
    string? AdresseDeReponse,
    string? Pseudo,
    string Message,
    string Langue,
    string? VersionDuLauncher,
    string? VersionDuJeu,
    string? IdentifiantDuCompte = null)
{
    /// <summary>L'adresse a qui repondre : celle de la reponse si elle est la, celle du compte sinon.</summary>
    public string AdresseOuRepondre => AdresseDeReponse ?? Adresse;

    /// <summary>Le seul nom du type, pour ne rien montrer du contenu de la demande.</summary>
    public override string ToString() => "DemandeNettoyee";
}

/// <summary>
/// Les sujets du formulaire du support.
/// </summary>
public static class SujetsDuSupport
{
    /// <summary>Connexion bloquee ou compte vole.</summary>
    public const string Connexion = "connexion";

    /// <summary>Information sensible montree ou message etrange recu.</summary>
    public const string Securite = "securite";

    /// <summary>Refus du pare-feu ou antivirus qui gene.</summary>
    public const string Installation = "installation";

    /// <summary>Un bogue.</summary>
    public const string Bogue = "bogue";

    /// <summary>Un membre a signaler.</summary>
    public const string Signalement = "signalement";

    /// <summary>Effacement ou correction de donnees.</summary>
    public const string Donnees = "donnees";

    /// <summary>Le reste.</summary>
    public const string Autre = "autre";

    /// <summary>Les sujets que le support connait, dans leur ordre de formulaire.</summary>
    public static IReadOnlyList<string> Tous { get; } =
    [
        Connexion, Securite, Installation, Bogue, Signalement, Donnees, Autre,
    ];

    /// <summary>Le sujet connu egal au code, en comparaison ordinale : n'importe quel autre code devient <see cref="Autre"/>.</summary>
    public static string Borner(string code)
    {
        foreach (var connu in Tous)
        {
            if (string.Equals(connu, code, StringComparison.Ordinal))
            {
                return connu;
            }
        }

        return Autre;
    }
}
