namespace RennoNo.Converters;

/// <summary>Les libellés des convertisseurs : messages de leurs erreurs et clés de leurs textes.</summary>
public static class Libelles
{
    /// <summary>Les messages communs aux convertisseurs.</summary>
    public static class Cadre
    {
        /// <summary>Un convertisseur à sens unique qu'on a appelé à rebours.</summary>
        public const string ARebours = "Ce convertisseur ne se lit que dans un sens.";
    }

    /// <summary>Les clés des textes de la barre de la nouvelle.</summary>
    public static class BarreDeLaNouvelle
    {
        /// <summary>Le numéro de l'étape, sur deux.</summary>
        public const string Etape = "Étape {0} sur 2";
    }
}
