namespace Melvato.Shared.Juridique;

/// <summary>
///   Via lesquels on peut joindre l'éditeur (page <c>/about/contact</c>).
///   <para>
///     L'adresse est publiée en ligne, elle ne se redécouvre donc pas
///     ailleurs : <b>la changer exige la cérémonie</b> — la page publiée et le binaire
///     changent ensemble, sinon la page mentirait ou le contact serait coupé.
///   </para>
/// </summary>
public static class ContactsDeLEditeur
{
    /// <summary>Le support général — kit de presse, questions sur le jeu, assistance.</summary>
    public const string Support = "support@editeur.example";
}
