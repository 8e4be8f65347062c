using System;

namespace Localization;

/// <summary>
/// Les temps d'un jeu, et le volume de sa musique.
/// </summary>
public sealed record FadeSettings(float Volume, TimeSpan Ouverture, TimeSpan Enchainement, TimeSpan Coupure, TimeSpan Reprise, TimeSpan Extinction, TimeSpan Plongee)
{
	private static readonly FadeSettings Defaults = new FadeSettings(0.35f, TimeSpan.FromSeconds(2.0), TimeSpan.FromSeconds(4.0), TimeSpan.FromSeconds(0.4), TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(1.05));

	/// <summary>
	/// Les temps du launcher.
	/// </summary>
	public static FadeSettings DuLauncher => Defaults;
}
