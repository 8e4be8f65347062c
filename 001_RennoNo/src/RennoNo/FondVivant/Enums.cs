/*
 * Commands for the live background and reasons for its state; Vivant is 0.
 */
namespace RennoNo.FondVivant;

public enum CommandeDuFond {
    Plonger,
    Ressortir,
}

public enum RaisonDuFond {
    Vivant,
    HorsDeWindows,
    AvantWindows11,
    SansMoteurWeb,
    MoteurDetourne,
}
