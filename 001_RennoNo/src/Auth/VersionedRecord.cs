namespace Auth;

/// <summary>Un enregistrement JSON daté de cinq champs, le numéro de format en tête.</summary>
public sealed record VersionedRecord<TFormat, TNature, TIdentite, TCreation, TAvertissement>(
    TFormat Format, TNature Nature, TIdentite Identite, TCreation Creation, TAvertissement Avertissement);
