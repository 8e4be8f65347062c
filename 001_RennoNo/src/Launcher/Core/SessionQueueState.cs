/*
 * Immutable record of two read-only string lists, one string and one flag; equality compares the
 * lists by reference.
 */
namespace Launcher.Core;

public sealed record SessionQueueState(
    IReadOnlyList<string> Deplaces,
    IReadOnlyList<string> Restes,
    string JeuEnAttente,
    bool AncienRetire);
