namespace Launcher;

/// <summary>Les phrases du journal quand un lien externe ne part pas (<see cref="ExternalLinkLauncher"/>).</summary>
internal static class Protocoles
{
    public const string LienIgnoreFenetreAbsente = "Lien ignoré, aucune fenêtre principale pour l'ouvrir : ";
    public const string LienRoutageRepli = "Le système n'a pas ouvert le lien : ";
    public const string LienRoutageEchec = "échec de l'ouverture du lien : ";
    public const string LienRefusSchema = "Lien refusé, seul https sur son port par défaut s'ouvre ; schéma reçu : ";
    public const string PointFinal = ".";
    public const string PointFinalDuSchema = ".";
}
