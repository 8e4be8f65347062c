/*
 * Four foreground gestures; Restaurer is the default value 0.
 */
namespace RennoNo.Fenetre;

public enum GesteDuPremierPlan {
    Restaurer,
    PasserDessus,
    Activer,
    ForcerSiRefuse,
}
