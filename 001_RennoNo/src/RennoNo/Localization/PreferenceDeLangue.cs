/*
 * Language choice, where Automatique is the default value 0.
 */
namespace RennoNo.Localization;

public enum PreferenceDeLangue {
    Automatique,
    Francais,
    Anglais,
}
