namespace Auth;

using RennoNo.Sons;
/// <summary>
/// Les deux tons du launcher en mémoire, le bilan de leur préparation, et le choix du son
/// à rendre pour un geste
/// </summary>
public sealed record SoundClip(
        float[] Survol,
        float[] Clic,
        string Phrase,
        bool Avertir)
{
    /// <summary>
    /// Le support du son d'un geste
    /// </summary>
    public float[] SamplesFor(SonDuLauncher son)
        => son == SonDuLauncher.Clic ? Clic : Survol;

    /// <summary>
    /// Le son rendu au survol
    /// </summary>
    public float[] Survol { get; init; } = Survol;

    /// <summary>
    /// Le son rendu au clic
    /// </summary>
    public float[] Clic { get; init; } = Clic;

    /// <summary>
    /// Le bilan de la préparation, à dire au journal
    /// </summary>
    public string Phrase { get; init; } = Phrase;

    /// <summary>
    /// Vrai si un fichier de son n'a pas pu être appliqué
    /// </summary>
    public bool Avertir { get; init; } = Avertir;
}
