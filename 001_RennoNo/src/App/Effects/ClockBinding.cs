/*
 * Drives the effect clock from a window. Window state, visibility, activation, pointer moves and
 * key presses are passed on to the clock, and a render-priority UI timer delivers its ticks. The
 * timer is used one shot at a time: each tick asks the clock for the next delay and rearms only
 * when that delay is positive, so ticks stop until the clock raises a wake request. Opening the
 * window requests the first tick, and closing it disposes the binding.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace App.Effects;

/// <summary>D'où l'horloge prend ses battements.</summary>
public enum ProbeSource
{
    /// <summary>Le minuteur du fil de l'interface de la fenêtre.</summary>
    A,
}

/// <summary>
/// Lie l'horloge des effets à une fenêtre : la fenêtre dit à l'horloge si elle est réduite, cachée,
/// active ou touchée ; l'horloge, quand elle demande un réveil, reçoit ses battements du fil de
/// l'interface, jusqu'à ce qu'elle n'en demande plus.
/// </summary>
public sealed class ClockBinding : IDisposable
{
    private readonly Window _fenetre;
    private readonly EffectScheduler _horloge;
    private readonly DispatcherTimer _minuteur;
    private bool _libere;

    public ClockBinding(Window fenetre, EffectScheduler horloge, ProbeSource source)
    {
        ArgumentNullException.ThrowIfNull(fenetre);
        ArgumentNullException.ThrowIfNull(horloge);
        _fenetre = fenetre;
        _horloge = horloge;
        Source = source;
        _minuteur = new DispatcherTimer(DispatcherPriority.Render);
        _minuteur.Tick += (_, _) => Battre();

        horloge.ReveilDemande += QuandLeReveilEstDemande;
        fenetre.PropertyChanged += QuandLaFenetreChange;
        fenetre.Activated += (_, _) => _horloge.SetActive(true);
        fenetre.Deactivated += (_, _) => _horloge.SetActive(false);
        // These handlers use tunnel routing and also receive handled events, so the clock is
        // touched even when a child control handles the pointer or key event.
        fenetre.AddHandler(InputElement.PointerMovedEvent, (_, _) => _horloge.Touch(), RoutingStrategies.Tunnel, true);
        fenetre.AddHandler(InputElement.KeyDownEvent, (_, _) => _horloge.Touch(), RoutingStrategies.Tunnel, true);
        fenetre.Opened += (_, _) => Demander(0);
        // Closing the window disposes the binding, which stops the timer and detaches from the
        // clock's wake request and from the window's property changes.
        fenetre.Closed += (_, _) => Dispose();
    }

    public ProbeSource Source { get; }

    public void Dispose()
    {
        // Guarded so that a second call, such as Dispose after the Closed handler has already run,
        // does nothing.
        if (_libere)
            return;
        _libere = true;
        _minuteur.Stop();
        _horloge.ReveilDemande -= QuandLeReveilEstDemande;
        _fenetre.PropertyChanged -= QuandLaFenetreChange;
    }

    private void QuandLaFenetreChange(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty)
            _horloge.SetReduced(_fenetre.WindowState == Avalonia.Controls.WindowState.Minimized);
        else if (e.Property == Avalonia.Visual.IsVisibleProperty)
            _horloge.SetHidden(!_fenetre.IsVisible);
    }

    private void QuandLeReveilEstDemande(object? sender, EventArgs e)
    {
        // A wake request may arrive on any thread, but the timer is only restarted on the UI
        // thread: directly if the call is already there, otherwise through a posted call.
        if (Dispatcher.UIThread.CheckAccess())
            Demander(0);
        else
            Dispatcher.UIThread.Post(() => Demander(0));
    }

    private void Demander(int millisecondes)
    {
        if (_libere)
            return;
        _minuteur.Stop();
        // Delays below 1 millisecond, including the 0 used for wake requests, become 1. Stopping
        // first makes a new request replace any tick still pending.
        _minuteur.Interval = TimeSpan.FromMilliseconds(Math.Max(1, millisecondes));
        _minuteur.Start();
    }

    private void Battre()
    {
        // The timer is stopped at once so that each Start produces a single tick.
        _minuteur.Stop();
        if (_libere)
            return;
        int delai = _horloge.Battre();
        // A delay of zero or less leaves the timer stopped until the next wake request.
        if (delai > 0)
            Demander(delai);
    }
}
