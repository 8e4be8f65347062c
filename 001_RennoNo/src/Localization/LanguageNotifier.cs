using System.ComponentModel;

namespace Localization;

/// <summary>
/// Langue de l'interface en tant que source observable.
/// <para>
/// Un lien posé sur la propriété <c>Langue</c> de ce singleton est réévalué à chaque
/// notification de changement de langue.
/// </para>
/// </summary>
public sealed class LanguageNotifier : System.ComponentModel.INotifyPropertyChanged
{
    private LanguageNotifier()
    {
    }

    /// <summary>
    /// Instance unique.
    /// </summary>
    public static LanguageNotifier Instance => instance;

    /// <summary>
    /// Code de la langue en vigueur.
    /// </summary>
    public string Langue => Localizer.Langue;

    /// <inheritdoc />
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    internal void RaisePropertyChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Resources.StringTable.rt()));
    }

    private static readonly LanguageNotifier instance = new();
}
