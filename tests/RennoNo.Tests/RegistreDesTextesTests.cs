/*
 * Reads every published text of every registered version in each of its languages, checks its
 * heading line and stored fingerprint, then checks that asking the registry for an unknown
 * document throws ArgumentException.
 */
using Melvato.Shared.Juridique;
using Xunit;

namespace RennoNo.Tests;

public class RegistreDesTextesTests
{
    [Fact]
    public void EveryPublishedTextReadsWithItsFingerprint_AndAnUnknownDocumentIsRefused()
    {
        foreach (var version in RegistreDesTextes.Versions)
        foreach (var langue in version.Langues)
        {
            var texte = TextesPublies.Lire(version, langue);
            Assert.StartsWith($"# {version.Id} {version.Version}", texte.Contenu);
            // The stored fingerprint must equal the one recomputed from the content.
            Assert.Equal(TextesPublies.EmpreinteDe(texte.Contenu), texte.Empreinte);
        }
        Assert.Throws<ArgumentException>(() => RegistreDesTextes.EnVigueur("inconnu"));
    }
}
