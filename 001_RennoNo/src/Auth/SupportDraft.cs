/*
 * Holds the editable fields of a support request, reports whether they are all blank, and turns
 * them into a translated plain-text message that ends with the cleaned message body.
 * RegisterRequest builds a normalized snapshot from its arguments and compares it with the last
 * snapshot it stored. When they are equal it returns the stored Guid; otherwise it creates and
 * stores a new one. Reset clears the fields and that pairing together. BuildMessage reads the
 * instance properties, but RegisterRequest uses only its arguments, so callers must pass matching
 * values for both to describe the same request.
 */
using System;
using System.Collections.Generic;
using Localization;
using Melvato.Shared.Juridique.Support;
using Resources;

namespace Auth;

/// <summary>
/// Brouillon d'une demande d'assistance du Lanceur, avec sa forme texte.
/// </summary>
public sealed class SupportDraft
{
    public string? Adresse { get; set; } = string.Empty;
    public bool AutreAdresse { get; set; } = false;
    public string? AdresseDeReponse { get; set; } = string.Empty;
    public string? Pseudo { get; set; } = string.Empty;
    public string? IdentifiantDuCompte { get; set; } = string.Empty;
    public string? Sujet { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool RelierAuCompte { get; set; } = false;

    /// <summary>
    /// Identifiant de la dernière tentative enregistrée. Il n'est jamais
    /// construit depuis le contenu du formulaire.
    /// </summary>
    private Guid? identifiantDeMutation;
    /// <summary>
    /// Set together with identifiantDeMutation in RegisterRequest and cleared together with it in
    /// Reset, so only the most recent snapshot is ever kept.
    /// </summary>
    private RequestSnapshot? brouillon;

    /// <summary>Indique qu'aucun champ du formulaire n'est rempli.</summary>
    public bool Vide =>
        string.IsNullOrWhiteSpace(Adresse) &&
        string.IsNullOrWhiteSpace(AdresseDeReponse) &&
        string.IsNullOrWhiteSpace(Pseudo) &&
        string.IsNullOrWhiteSpace(IdentifiantDuCompte) &&
        Sujet is null &&
        string.IsNullOrWhiteSpace(Message);

    public void Reset()
    {
        Adresse = string.Empty;
        AutreAdresse = false;
        AdresseDeReponse = string.Empty;
        Pseudo = string.Empty;
        IdentifiantDuCompte = string.Empty;
        Sujet = null;
        Message = string.Empty;
        RelierAuCompte = false;
        // Dropping the id and the snapshot here means the next RegisterRequest always issues a
        // fresh Guid, even for values identical to the previous ones.
        identifiantDeMutation = null;
        brouillon = null;
    }

    /// <summary>
    /// Conserve l'identifiant d'une tentative tant que le brouillon reste inchangé.
    /// </summary>
    public Guid RegisterRequest(
        string sujet,
        string adresse,
        string? adresseDeReponse,
        string? pseudo,
        string? identifiantDuCompte,
        string message)
    {
        // Only these three are required; the other arguments may be null and stay null in the
        // snapshot, so null and an empty string are different snapshots and get different ids.
        ArgumentNullException.ThrowIfNull(sujet);
        ArgumentNullException.ThrowIfNull(adresse);
        ArgumentNullException.ThrowIfNull(message);

        // Values are trimmed or normalized before the comparison, so "x " and "x" as adresse reuse
        // the same id; sujet is kept exactly as passed.
        var nouveau = new RequestSnapshot(
            sujet,
            adresse.Trim(),
            adresseDeReponse?.Trim(),
            pseudo?.Trim(),
            FormulaireDuSupport.IdentifiantDuCompteLisible(identifiantDuCompte),
            FormulaireDuSupport.Nettoyer(message));

        // Record equality compares all six members by value; on the first call both fields are
        // null, so this branch is skipped.
        if (identifiantDeMutation is { } actuel && brouillon == nouveau)
        {
            return actuel;
        }

        // Any difference replaces the stored snapshot, so going back to an earlier draft also gets
        // a new id.
        var nouvelIdentifiant = Guid.NewGuid();
        identifiantDeMutation = nouvelIdentifiant;
        brouillon = nouveau;
        return nouvelIdentifiant;
    }

    /// <summary>
    /// The reply address comes from the parameter, not from the AdresseDeReponse property.
    /// </summary>
    public string BuildMessage(string versionDuLanceur, string? versionDuJeu, string? adresseDeReponse)
    {
        var lignes = new List<string>();

        // Optional header lines are added only for values that are set, always in this fixed
        // order.
        if (Sujet is not null)
        {
            lignes.Add(Localizer.TranslateFormat(StringTable.StringSlot1031(), new object?[] { GetSubjectText(Sujet) }));
        }

        if (!string.IsNullOrWhiteSpace(Adresse))
        {
            lignes.Add(Localizer.TranslateFormat(StringTable.StringSlot1032(), new object[] { Adresse.Trim() }));
        }

        if (!string.IsNullOrWhiteSpace(adresseDeReponse))
        {
            lignes.Add(Localizer.TranslateFormat(StringTable.StringSlot1033(), new object[] { adresseDeReponse.Trim() }));
        }

        if (!string.IsNullOrWhiteSpace(Pseudo))
        {
            lignes.Add(Localizer.TranslateFormat(StringTable.StringSlot1034(), new object[] { Pseudo.Trim() }));
        }

        if (!string.IsNullOrWhiteSpace(IdentifiantDuCompte))
        {
            // Falls back to the trimmed raw value when the helper returns null.
            lignes.Add(Localizer.TranslateFormat(StringTable.StringSlot1035(), new object[] { FormulaireDuSupport.IdentifiantDuCompteLisible(IdentifiantDuCompte) ?? IdentifiantDuCompte.Trim() }));
        }

        lignes.Add(Localizer.TranslateFormat(StringTable.StringSlot1036(), new object[] { FormulaireDuSupport.VersionLisible(versionDuLanceur) ?? Localizer.Translate(StringTable.StringSlot1037()) }));
        // A missing game version uses a different text (slot 1039) from an unreadable one (slot
        // 1037).
        lignes.Add(Localizer.TranslateFormat(StringTable.StringSlot1038(), new object[] { versionDuJeu is null ? Localizer.Translate(StringTable.StringSlot1039()) : (FormulaireDuSupport.VersionLisible(versionDuJeu) ?? Localizer.Translate(StringTable.StringSlot1037())) }));
        lignes.Add(string.Empty);
        lignes.Add(FormulaireDuSupport.Nettoyer(Message));

        // TrimEnd drops trailing whitespace, including an empty body and its blank separator, and
        // exactly one newline is then appended.
        return string.Join(Environment.NewLine, lignes).TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// Libellé traduit d'un sujet.
    /// </summary>
    public static string? GetSubjectText(string? code)
    {
        // The bounded code is compared with six slots in order; the first match picks its label,
        // and any other value gets slot 1052.
        string sujet = SujetsDuSupport.Borner(code);
        return Localizer.Translate(sujet switch
        {
            _ when sujet == StringTable.StringSlot1040() => StringTable.StringSlot1046(),
            _ when sujet == StringTable.StringSlot1041() => StringTable.StringSlot1047(),
            _ when sujet == StringTable.StringSlot1042() => StringTable.StringSlot1048(),
            _ when sujet == StringTable.StringSlot1043() => StringTable.StringSlot1049(),
            _ when sujet == StringTable.StringSlot1044() => StringTable.StringSlot1050(),
            _ when sujet == StringTable.StringSlot1045() => StringTable.StringSlot1051(),
            _ => StringTable.StringSlot1052(),
        });
    }

    /// <summary>
    /// A record, so equality compares every member by value.
    /// </summary>
    private sealed record RequestSnapshot(
        string Sujet,
        string Adresse,
        string? AdresseDeReponse,
        string? Pseudo,
        string? IdentifiantDuCompte,
        string Message);
}
