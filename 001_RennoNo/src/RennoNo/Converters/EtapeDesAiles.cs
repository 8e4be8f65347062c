/*
 * Four steps in declared order; Identifiants is the default value 0.
 */
namespace RennoNo.Converters;

public enum EtapeDesAiles {
    Identifiants,
    CodeDeLApplication,
    CodeDeSecours,
    Continuer,
}
