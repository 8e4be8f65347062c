/*
 * Tests three shared checks. FichierDesNouvelles reads a news JSON file, FormulaireDuSupport
 * judges a support request, and ContratDesAcceptations judges an acceptance of a legal text
 * against the registry. Each test builds its input through a small helper whose defaults give a
 * valid case, then changes one argument at a time to reach each refusal or drop.
 */
using System.Text;
using Melvato.Shared.Juridique;
using Melvato.Shared.Juridique.Acceptations;
using Melvato.Shared.Juridique.Support;
using Melvato.Shared.Nouvelles;
using Xunit;

namespace RennoNo.Tests;

public class FichierDesNouvellesTests
{
    /// <summary>
    /// Builds one news entry with a French title and sentence and a fixed English pair; the
    /// triple-dollar raw string makes {{{ }}} the interpolation, so single JSON braces stay
    /// literal.
    /// </summary>
    private static string Entree(string date, string titreFr, string phrase = "Une phrase pour les joueurs.") =>
        $$$"""{"date":"{{{date}}}","fr":{"titre":"{{{titreFr}}}","phrase":"{{{phrase}}}"},"en":{"titre":"Title","phrase":"A sentence for players."}}""";

    /// <summary>
    /// The 10 is passed straight to Lire; with no list the notice callback is null, otherwise each
    /// notice is appended to the list.
    /// </summary>
    private static IReadOnlyList<NouvelleDuFichier> Lire(string json, List<string>? avis = null) =>
        FichierDesNouvelles.Lire(Encoding.UTF8.GetBytes(json), 10, avis is null ? null : avis.Add);

    [Fact]
    public void AValidFileGivesItsNewsInFileOrderAndTheAskedLanguage()
    {
        var nouvelles = Lire($$"""{"schemaVersion":1,"nouvelles":[{{Entree("2026-12-01", "Premier")}},{{Entree("2026-11-01", "Second")}}]}""");

        Assert.Equal(["Premier", "Second"], nouvelles.Select(n => n.Dans("fr").Titre));
        Assert.Equal("Title", nouvelles[0].Dans("en").Titre);
        // The date "2026-12-01" reads as December 1, 2026.
        Assert.Equal(new DateOnly(2026, 12, 1), nouvelles[0].Date);
    }

    [Fact]
    public void AFileTooLargeOrOfAnotherSchemaGivesNothing_AndAnOverlongTitleOrPhraseDropsItsEntry()
    {
        var avis = new List<string>();
        // A file one byte over OctetsAuPlus gives an empty list, even though it holds only spaces.
        Assert.Empty(Lire(new string(' ', FichierDesNouvelles.OctetsAuPlus + 1), avis));
        Assert.Empty(Lire($$"""{"schemaVersion":2,"nouvelles":[{{Entree("2026-12-01", "Premier")}}]}""", avis));
        // Each of the two rejected files adds exactly one notice.
        Assert.Equal(2, avis.Count);

        // The first entry's title and the second entry's sentence are each one character over
        // their limit, so only the third entry remains.
        var nouvelles = Lire($$"""{"schemaVersion":1,"nouvelles":[{{Entree("2026-12-01", new string('a', FichierDesNouvelles.TitreAuPlus + 1))}},{{Entree("2026-12-02", "Court", new string('b', FichierDesNouvelles.PhraseAuPlus + 1))}},{{Entree("2026-12-03", "Reste")}}]}""");
        Assert.Equal("Reste", Assert.Single(nouvelles).Francais.Titre);
    }
}

public class FormulaireDuSupportTests
{
    /// <summary>
    /// The defaults form a valid request: an address, the Bogue subject, an empty field, "Joueur",
    /// a long enough message, the language and two version strings.
    /// </summary>
    private static DemandeAuSupport Demande(string adresse = "joueur@exemple.fr", string message = "Le jeu se ferme au chargement de la carte.") =>
        new(Guid.NewGuid().ToString(), SujetsDuSupport.Bogue, adresse, "", "Joueur", message, "fr", "1.0.17", "0.9.1");

    [Fact]
    public void AGoodRequestPasses_ShortOrEmptyMessagesAndBadAddressesGiveTheirCodes()
    {
        var accepte = FormulaireDuSupport.Juger(Demande());
        Assert.Equal(RefusDuFormulaire.Aucun, accepte.Refus);
        // An accepted verdict carries the request, whose reply address is the one that was given.
        Assert.Equal("joueur@exemple.fr", accepte.Demande!.AdresseOuRepondre);

        Assert.Equal(ContratDuSupport.CodeMessageTropCourt, FormulaireDuSupport.Juger(Demande(message: "court")).Code);
        Assert.Equal(ContratDuSupport.CodeMessageTropCourt, FormulaireDuSupport.Juger(Demande(message: "")).Code);
        Assert.Equal(ContratDuSupport.CodeAdresseInvalide, FormulaireDuSupport.Juger(Demande(adresse: "pas-une-adresse")).Code);
        // A null request gets the unreadable-request code rather than an exception.
        Assert.Equal(ContratDuSupport.CodeDemandeIllisible, FormulaireDuSupport.Juger(null).Code);
    }
}

public class ContratDesAcceptationsTests
{
    /// <summary>
    /// The defaults match the testers' agreement in force: its Id, its version and the fingerprint
    /// of its French text, with deviations accepted. Passing one argument replaces only that field.
    /// </summary>
    private static DemandeDAcceptation Demande(string? version = null, string langue = "fr", string? empreinte = null)
    {
        var enVigueur = RegistreDesTextes.EnVigueur(RegistreDesTextes.AccordDesTesteurs);
        return new(enVigueur.Id, version ?? enVigueur.Version, langue,
            empreinte ?? TextesPublies.Lire(enVigueur, "fr").Empreinte, EcartsAcceptes: true, "1.0.17");
    }

    [Fact]
    public void TheTextInForceIsAccepted_AWrongFingerprintVersionOrLanguageIsRefusedWithItsCode()
    {
        // Null means accepted. Each refusal below changes one field and returns its own code.
        Assert.Null(ContratDesAcceptations.Juger(Demande()));
        Assert.Equal(ContratDesAcceptations.CodeEmpreinteDifferente, ContratDesAcceptations.Juger(Demande(empreinte: "00")));
        Assert.Equal(ContratDesAcceptations.CodeVersionPasEnVigueur, ContratDesAcceptations.Juger(Demande(version: "0.9")));
        // "en" gets the unknown-language code, while the default "fr" is accepted.
        Assert.Equal(ContratDesAcceptations.CodeLangueInconnue, ContratDesAcceptations.Juger(Demande(langue: "en")));
        // The with expression copies the valid record and flips only EcartsAcceptes.
        Assert.Equal(ContratDesAcceptations.CodeEcartsNonAcceptes, ContratDesAcceptations.Juger(Demande() with { EcartsAcceptes = false }));
    }
}
