namespace RennoNo.Sons;

/// <summary>
/// Two launcher sound cues; Survol is the default value 0.
/// </summary>
public enum SonDuLauncher {
    Survol,
    Clic,
}
