namespace Auth;

/// <summary>
/// Issue d'un code soumis au serveur (confirmation du TOTP, régénération des codes de secours) :
/// les codes de secours rendus, ou <c>null</c> avec le code du refus.
/// </summary>
public sealed record VerificationResult(IReadOnlyList<string>? Codes, string CodeDuRefus = "");
