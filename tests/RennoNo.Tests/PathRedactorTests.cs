/*
 * Feeds one string that mixes identifying items with plain words to PathRedactor.RedactPaths. It
 * checks that every identifying item is gone, that the URL scheme, a hex fingerprint and ordinary
 * words survive, and that a path under the game folder is rewritten relative to that folder.
 */
using Launcher;
using Xunit;

namespace RennoNo.Tests;

public class PathRedactorTests
{
    [Fact]
    public void AddressesAccountsHostsAndTokensAreMasked_WhileOrdinaryTextStays()
    {
        string masque = PathRedactor.RedactPaths(
            "ip 192.168.1.20 mail ana.b@exemple.fr compte CORP\\ana partage \\\\serveur\\jeux url https://interne.exemple.org/x "
            + "hote nas.local sid S-1-5-21-1004336348-1177238915-682003330-512 USERNAME=ana jeton aZ3kQ9xW2mL7pR4tY8vB "
            + "C:\\Users\\ana\\Documents empreinte 0123456789abcdef0123456789abcdef mot ordinaire",
            "/opt/jeux/RennoNo");

        // Each of these substrings must be absent from the result, so a mask that leaves any one
        // of them whole fails here.
        foreach (string fuite in new[] { "192.168.1.20", "ana.b@exemple.fr", "CORP\\ana", "\\\\serveur", "interne.exemple.org",
                     "nas.local", "S-1-5-21", "USERNAME=ana", "aZ3kQ9xW2mL7pR4tY8vB", "C:\\Users\\ana" })
        {
            Assert.DoesNotContain(fuite, masque);
        }
        Assert.Contains("https://", masque);
        // A 32-character lowercase hex run is kept, unlike the mixed-case token above, which must
        // be masked.
        Assert.Contains("0123456789abcdef0123456789abcdef", masque);
        Assert.Contains("mot ordinaire", masque);
        // The second argument is the game folder: a path starting with it becomes the "<dossier du
        // jeu>" marker followed by the rest of the path.
        Assert.Equal("<dossier du jeu>/logs/a.txt", PathRedactor.RedactPaths("/opt/jeux/RennoNo/logs/a.txt", "/opt/jeux/RennoNo"));
    }
}
