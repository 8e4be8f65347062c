using Launcher;

namespace Auth;

/// <summary>Un encadré de l'accord : son titre, s'il avertit, et ses blocs.</summary>
public sealed record ContentSection(string Titre, bool Avertissement, IReadOnlyList<MarkdownBlock> Blocs);
