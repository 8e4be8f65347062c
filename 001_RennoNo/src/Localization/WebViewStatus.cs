using System;
using System.Collections.Generic;
using RennoNo.FondVivant;

namespace Localization;

/// <summary>
/// Disponibilité de WebView2 pour le fond vivant, et raison métier quand il ne peut pas être monté.
/// </summary>
public sealed record WebViewStatus(
    bool Vivant,
    RaisonDuFond Raison)
{
    /// <summary>
    /// Premier build de Windows 11.
    /// </summary>
    public const int MinimumBuild = 22000;

    /// <summary>
    /// Préfixe des variables d'environnement de WebView2.
    /// </summary>
    public const string VariablePrefix = "WEBVIEW2_";

    /// <summary>
    /// Emplacement des stratégies WebView2 dans le registre.
    /// </summary>
    public const string PolicyRegistryPath = @"Software\Policies\Microsoft\Edge\WebView2";

    /// <summary>
    /// Nom de la valeur de stratégie <c>DowngradeVersion</c>.
    /// </summary>
    public const string DowngradeValueName = "DowngradeVersion";

    /// <summary>
    /// Cible désignant tous les programmes.
    /// </summary>
    public const string AnyMarker = "*";

    /// <summary>
    /// Variables d'environnement connues de WebView2.
    /// </summary>
    public static IReadOnlyList<string> VariablesDuMoteurWeb => variablesConnues;

    /// <summary>
    /// Réunit les variables WebView2 de l'environnement, triées, puis les stratégies qui visent
    /// le programme lancé.
    /// </summary>
    /// <param name="variablesDuMoteurWeb">Noms des variables d'environnement.</param>
    /// <param name="strategies">Stratégies relevées, emplacement puis cible.</param>
    /// <param name="programme">Exécutable lancé, pour retenir les stratégies qui le ciblent.</param>
    /// <returns>Les variables d'abord, puis les stratégies retenues.</returns>
    public static IReadOnlyList<string> CollectVariables(
        IEnumerable<string> variablesDuMoteurWeb,
        IEnumerable<(string EmplacementHaut, string Cible)> strategies,
        string programme)
    {
        System.ArgumentNullException.ThrowIfNull(variablesDuMoteurWeb, Resources.StringTable.aEV());
        System.ArgumentNullException.ThrowIfNull(strategies, Resources.StringTable.aEv());
        var variables = System.Linq.Enumerable.Order(
            System.Linq.Enumerable.Where(variablesDuMoteurWeb, static v => v.StartsWith(Resources.StringTable.GetString4095(), StringComparison.OrdinalIgnoreCase)),
            StringComparer.OrdinalIgnoreCase);
        var appariements = System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(strategies, s => s.Item2 == Resources.StringTable.kv() || programme != null && string.Equals(s.Item2, programme, StringComparison.OrdinalIgnoreCase) || s.Item1.EndsWith(Resources.StringTable.GetString4096(), StringComparison.OrdinalIgnoreCase)),
            static s => s.Item1 + Resources.StringTable.CachedString68() + s.Item2 + Resources.StringTable.StringSlot877());
        var resultat = new List<string>();
        resultat.AddRange(variables);
        resultat.AddRange(appariements);
        return new ListReadOnlyWrapper<string>(resultat);
    }

    /// <summary>
    /// Ouvre le fond ou lui assigne une raison métier lisible : HorsDeWindows, AvantWindows11, MoteurDetourne, SansMoteurWeb ou Vivant.
    /// </summary>
    public static WebViewStatus Create(
        bool surWindows,
        Version? systeme,
        IReadOnlyCollection<string> variablesDuMoteurWeb,
        Func<string> versionDuMoteurWeb)
    {
        System.ArgumentNullException.ThrowIfNull(variablesDuMoteurWeb, Resources.StringTable.aEW());
        System.ArgumentNullException.ThrowIfNull(versionDuMoteurWeb, Resources.StringTable.aEw());
        if (!surWindows)
        {
            return new WebViewStatus(false, RaisonDuFond.HorsDeWindows);
        }

        if (systeme == null || systeme.Major < 10 || systeme.Major == 10 && systeme.Build < MinimumBuild)
        {
            return new WebViewStatus(false, RaisonDuFond.AvantWindows11);
        }

        if (variablesDuMoteurWeb.Count > 0)
        {
            return new WebViewStatus(false, RaisonDuFond.MoteurDetourne);
        }

        if (!string.IsNullOrWhiteSpace(versionDuMoteurWeb()))
        {
            return new WebViewStatus(true, RaisonDuFond.Vivant);
        }

        return new WebViewStatus(false, RaisonDuFond.SansMoteurWeb);
    }

    private static readonly IReadOnlyList<string> variablesConnues = new string[]
    {
        Resources.StringTable.aEY(),
        Resources.StringTable.aEy(),
        Resources.StringTable.aEZ(),
        Resources.StringTable.aEz(),
        Resources.StringTable.aeA(),
        Resources.StringTable.aea(),
        Resources.StringTable.aeB(),
        Resources.StringTable.aeb(),
        Resources.StringTable.aeC(),
    };
}
