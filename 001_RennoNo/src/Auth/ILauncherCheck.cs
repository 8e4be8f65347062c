using RennoNo.Sons;

namespace Auth;

/// <summary>Le service qui joue le son d'un geste sur un contrôle ; vrai si le son part.</summary>
public interface ILauncherCheck
{
    bool Play(SonDuLauncher son, object source);
}
