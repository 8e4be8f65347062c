// Stand-in server (stubs/): the in-memory accounts of the sign-in server, with their refresh tokens,
// verification and reset codes, TOTP secrets and recovery codes. Mail is not sent: each message the
// real server would mail (verification code, reset token) goes to BoiteAuxLettres, readable by tests.
using System.Security.Cryptography;
using OtpNet;

namespace RennoNo.StandIn;

public sealed class ComptesDuServeur
{
    public sealed class Compte
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Email { get; init; }
        public byte[] Sel { get; set; } = [];
        public byte[] Empreinte { get; set; } = [];
        public bool Verifie { get; set; }
        public string Roles { get; set; } = "player";
        public string? Faction { get; set; }
        public string Majorite { get; set; } = "Inconnue";
        public bool DiscordLie { get; set; }
        public string? SecretTotp { get; set; }
        public bool TotpActif { get; set; }
        public List<string> CodesDeSecours { get; } = [];
        public DateTimeOffset Cree { get; } = DateTimeOffset.UtcNow;
    }

    private readonly object verrou = new();
    private readonly Dictionary<string, Compte> parCourriel = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Guid> jetonsDeRafraichissement = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> codesDeVerification = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> jetonsDeReinitialisation = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> boite = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Last message "mailed" to an address (verification code or reset token).</summary>
    public string? BoiteAuxLettres(string email) { lock (verrou) return boite.GetValueOrDefault(email); }

    public object Verrou => verrou;

    public Compte? ParCourriel(string email) => parCourriel.GetValueOrDefault(email);

    public Compte? ParId(Guid id) => parCourriel.Values.FirstOrDefault(c => c.Id == id);

    /// <summary>Creates an account; unverified accounts get a verification code in the mailbox.</summary>
    public Compte Creer(string email, string motDePasse, bool verifie = false)
    {
        lock (verrou)
        {
            var compte = new Compte { Email = email, Verifie = verifie };
            PoserLeMotDePasse(compte, motDePasse);
            parCourriel[email] = compte;
            if (!verifie) EnvoyerUnCodeDeVerification(compte);
            return compte;
        }
    }

    public void EnvoyerUnCodeDeVerification(Compte compte)
    {
        string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        codesDeVerification[code] = compte.Id;
        // Instead of being mailed, the code only goes into the in-memory mailbox, keyed by
        // address, where tests read it through BoiteAuxLettres; each address holds a single
        // message, so a newer code replaces an older one.
        boite[compte.Email] = code;
    }

    public Compte? Verifier(string code)
    {
        lock (verrou)
        {
            if (!codesDeVerification.Remove(code.Trim().ToUpperInvariant(), out Guid id)) return null;
            Compte? compte = ParId(id);
            if (compte is not null) compte.Verifie = true;
            return compte;
        }
    }

    public static void PoserLeMotDePasse(Compte compte, string motDePasse)
    {
        compte.Sel = RandomNumberGenerator.GetBytes(16);
        compte.Empreinte = Rfc2898DeriveBytes.Pbkdf2(motDePasse, compte.Sel, 10_000, HashAlgorithmName.SHA256, 32);
    }

    public static bool MotDePasseJuste(Compte compte, string? motDePasse) =>
        motDePasse is not null && CryptographicOperations.FixedTimeEquals(compte.Empreinte,
            Rfc2898DeriveBytes.Pbkdf2(motDePasse, compte.Sel, 10_000, HashAlgorithmName.SHA256, 32));

    public string NouveauJetonDeRafraichissement(Compte compte)
    {
        string jeton = Base64Url(RandomNumberGenerator.GetBytes(32));
        lock (verrou) jetonsDeRafraichissement[jeton] = compte.Id;
        return jeton;
    }

    /// <summary>Takes a refresh token out (rotation or revocation); the account it belonged to, or null.</summary>
    public Compte? RetirerJetonDeRafraichissement(string jeton)
    {
        lock (verrou)
            return jetonsDeRafraichissement.Remove(jeton, out Guid id) ? ParId(id) : null;
    }

    public void OublierLesJetons(Compte compte)
    {
        lock (verrou)
            foreach (var j in jetonsDeRafraichissement.Where(p => p.Value == compte.Id).Select(p => p.Key).ToList())
                jetonsDeRafraichissement.Remove(j);
    }

    public void EnvoyerUnJetonDeReinitialisation(Compte compte)
    {
        string jeton = Base64Url(RandomNumberGenerator.GetBytes(16));
        lock (verrou)
        {
            jetonsDeReinitialisation[jeton] = compte.Id;
            // The reset token is not mailed either: it lands in the same one-message mailbox and
            // replaces whatever was there, such as a pending verification code for that address.
            boite[compte.Email] = jeton;
        }
    }

    public Compte? ConsommerJetonDeReinitialisation(string jeton)
    {
        lock (verrou)
            return jetonsDeReinitialisation.Remove(jeton.Trim(), out Guid id) ? ParId(id) : null;
    }

    public void Effacer(Compte compte)
    {
        lock (verrou)
        {
            parCourriel.Remove(compte.Email);
            OublierLesJetons(compte);
        }
    }

    public static bool CodeTotpJuste(Compte compte, string? code) =>
        compte.SecretTotp is not null && code is not null
        && new Totp(Base32Encoding.ToBytes(compte.SecretTotp)).VerifyTotp(code.Trim(), out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    /// <summary>Uses up one recovery code (spaces and dashes ignored); true if it was one.</summary>
    public static bool ConsommerUnCodeDeSecours(Compte compte, string? code)
    {
        if (code is null) return false;
        string net = new string(code.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        return compte.CodesDeSecours.Remove(net);
    }

    public static IReadOnlyList<string> NouveauxCodesDeSecours(Compte compte)
    {
        compte.CodesDeSecours.Clear();
        for (int i = 0; i < 10; i++)
            compte.CodesDeSecours.Add(Convert.ToHexString(RandomNumberGenerator.GetBytes(6)));
        return compte.CodesDeSecours.ToList();
    }

    private static string Base64Url(byte[] octets) =>
        Convert.ToBase64String(octets).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
