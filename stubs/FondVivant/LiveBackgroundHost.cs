// Stand-in: the live background of the window is a web page shown by WebView2 on Windows 11, a host
// that cannot be had here. This stand-in hosts no page: it reports why (WebViewStatus, from the
// same checks the program makes), keeps the fixed background image shown, and tells the window the
// background is not live. It is compiled into the app from stubs/ (see 001_RennoNo/RennoNo.csproj).
using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Localization;

namespace RennoNo.FondVivant;

/// <summary>L'hôte du fond vivant, sans page : l'image fixe reste le fond.</summary>
public sealed class LiveBackgroundHost
{
    private readonly Window _fenetre;
    private readonly Control _imageFixe;
    private readonly Action<bool> _vivant;
    private readonly Func<bool> _imageFixeExigee;
    private readonly Func<bool> _dansLeJeu;

    private LiveBackgroundHost(WebViewStatus sorties, Window fenetre, Control imageFixe, Action<bool> vivant, Func<bool> imageFixeExigee, Func<bool> dansLeJeu)
    {
        Sorties = sorties;
        _fenetre = fenetre;
        _imageFixe = imageFixe;
        _vivant = vivant;
        _imageFixeExigee = imageFixeExigee;
        _dansLeJeu = dansLeJeu;
    }

    /// <summary>Pourquoi le fond peut, ou ne peut pas, être vivant sur ce poste.</summary>
    public WebViewStatus Sorties { get; }

    /// <summary>Où la page se poserait, pour une taille de fenêtre.</summary>
    public Func<Size, Rect>? PlaceDeLaPage { get; set; }

    /// <summary>Vrai tant que la page est montrée ; toujours faux ici.</summary>
    public bool Montre { get; private set; }

    public static LiveBackgroundHost Create(Window fenetre, Control imageFixe, Action<bool> vivant, Func<bool> imageFixeExigee, Func<bool> dansLeJeu)
    {
        ArgumentNullException.ThrowIfNull(fenetre);
        ArgumentNullException.ThrowIfNull(imageFixe);
        ArgumentNullException.ThrowIfNull(vivant);
        ArgumentNullException.ThrowIfNull(imageFixeExigee);
        ArgumentNullException.ThrowIfNull(dansLeJeu);

        List<string> variables = new();
        foreach (DictionaryEntry entree in Environment.GetEnvironmentVariables())
            variables.Add((string)entree.Key);
        // Aucun moteur web ici : sa version est vide.
        WebViewStatus sorties = WebViewStatus.Create(OperatingSystem.IsWindows(), Environment.OSVersion.Version,
            WebViewStatus.CollectVariables(variables, Array.Empty<(string, string)>(), Environment.ProcessPath ?? string.Empty),
            () => string.Empty);
        LiveBackgroundHost hote = new(sorties, fenetre, imageFixe, vivant, imageFixeExigee, dansLeJeu);
        fenetre.Opened += (_, _) => hote.RefreshState();
        return hote;
    }

    /// <summary>Relit l'état : le bilan de la page (ici, sans page ni fenêtre du fond) décide du fond.</summary>
    public void RefreshState()
    {
        Montre = BackdropCalculator.ComputeBackdrop(new PageRenderState(
            PageChargee: Sorties.Vivant, Echec: false, EffetEnCours: _imageFixeExigee(), EnJeu: _dansLeJeu(),
            FenetreALEcran: _fenetre.IsVisible,
            TransparenceObtenue: _fenetre.ActualTransparencyLevel != WindowTransparencyLevel.None)).Vivant;
        _imageFixe.IsVisible = !Montre;
        _vivant(Montre);
    }

    /// <summary>Transmet une commande à la page ; sans page, rien ne la reçoit.</summary>
    /// <returns>Vrai quand une page l'a reçue.</returns>
    public bool SendCommand(CommandeDuFond commande) => Montre;

    /// <summary>Arrête la page en cours ; l'image fixe reste le fond.</summary>
    public void Stop()
    {
        Montre = false;
        _imageFixe.IsVisible = true;
        _vivant(false);
    }
}
