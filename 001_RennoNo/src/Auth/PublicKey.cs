/*
 * Immutable, value-compared record holding a Kid with its name, email and role.
 */
namespace Auth;

public sealed record PublicKey(string Kid, string Name, string Email, string Role);
