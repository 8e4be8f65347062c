/*
 * Holds two strings, Titre and Phrase, as one immutable value compared by content.
 */
namespace Melvato.Shared.Nouvelles;

public sealed record TexteDeLaNouvelle(string Titre, string Phrase);
