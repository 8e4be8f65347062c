/*
 * Four logo appearances; Or is the default value 0.
 */
namespace RennoNo.Controls.Rendara;

public enum AspectDuLogo {
    Or,
    Grise,
    OrApaise,
    Ombre,
}
