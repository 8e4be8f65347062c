namespace Launcher;

/// <summary>
/// Un article du flux des nouvelles (<see cref="CatalogClient"/>) : le tableau de bord ne fait que
/// les compter.
/// </summary>
public sealed record NewsArticle;
