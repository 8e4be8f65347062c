/*
 * Chooses and publishes the window's cursor set and animates a glint on the hovered cursor. Each
 * pixel size gets its own cached CursorCache, or the platform standard set is used when the
 * settings are not Dore; the chosen set's four cursors go into the window's resources under Cles
 * and onto the window itself. It registers itself on the EffectScheduler and exposes a frame rate,
 * a next image time and Battre, which asks GlintTracker for a frame that ShowFrame binds to the
 * hovered element at Animation priority. Pointer events, scaling, activation, hover changes and
 * the player's choice feed the tracker or reapply the cursors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Effects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using RennoNo.Curseurs;
using RennoNo.Effets;

namespace Buffers
{
    /// <summary>
    /// Les curseurs adaptatifs pour l'ensemble du lanceur.
    /// </summary>
    public sealed class CursorOverlay : IEffetVivant, IDisposable
    {
        public const string CursorArrowKey = "CurseurFleche";
        public const string CursorHandKey = "CurseurMain";
        public const string CursorTextKey = "CurseurTexte";
        public const string CursorForbiddenKey = "CurseurInterdit";

        public const int MaxVisualDescendants = 64;

        /// <summary>
        /// Static and replaceable through LireLesReglages and LireLaTailleDeWindows, so a
        /// replacement affects every overlay from its next read.
        /// </summary>
        private static Func<CursorSettings> s_readSettings = CursorSettings.LireLesReglagesDuPoste;

        private static Func<double, int?> s_readWindowsSize = CursorSettings.LireLaTailleDuPoste;

        /// <summary>
        /// Order matters: ApplyCursors stores the cursor of form (FormeDuCurseur)index under the
        /// key at that index.
        /// </summary>
        private static readonly IReadOnlyList<string> s_keys = [CursorArrowKey, CursorHandKey, CursorTextKey, CursorForbiddenKey];

        private readonly Window _window;

        private readonly EffectScheduler _scheduler;

        private readonly Func<bool> _isOff;

        private readonly GlintTracker _glint = new();

        /// <summary>
        /// Keyed by pixel size and never evicted, so going back to an earlier scaling reuses the
        /// baked set; Dispose disposes them all.
        /// </summary>
        private readonly Dictionary<int, CursorCache> _cache = new();

        /// <summary>
        /// Times only the latest set selection or frame bake, as reported by DescribeState and by
        /// the first log line.
        /// </summary>
        private readonly Stopwatch _stopwatch = new();

        private CursorCache? _systemSet;

        private CursorCache? _current;

        private CursorSettings _settings;

        private InputElement? _target;

        private FormeDuCurseur _targetForm;

        private IDisposable? _cursorBinding;

        private int _frame = -1;

        private bool _disposed;

        private PointerController? _choice;

        public CursorOverlay(Window fenetre, EffectScheduler horloge, Func<bool> eteint)
        {
            ArgumentNullException.ThrowIfNull(fenetre);
            ArgumentNullException.ThrowIfNull(horloge);
            ArgumentNullException.ThrowIfNull(eteint);

            _window = fenetre;
            _scheduler = horloge;
            _isOff = eteint;
            // Must be read before ApplyCursors, which chooses the set from _settings.Dore; the
            // player's choice is only folded in later, by RefreshSettings.
            _settings = LireLesReglages();

            // Tunnel routing with handledEventsToo lets the overlay see every pointer event
            // before, and regardless of, the controls below.
            fenetre.AddHandler(InputElement.PointerMovedEvent, this.OnPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
            fenetre.AddHandler(InputElement.PointerPressedEvent, this.OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            fenetre.AddHandler(InputElement.PointerReleasedEvent, this.OnPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
            fenetre.PointerExited += this.OnPointerExited;
            fenetre.ScalingChanged += this.OnScalingChanged;
            fenetre.Activated += this.OnActivated;
            fenetre.PropertyChanged += this.OnWindowPropertyChanged;

            this.ApplyCursors();
            horloge.AddEffect(this);
        }

        public static Func<CursorSettings> LireLesReglages
        {
            get => s_readSettings;
            set => s_readSettings = value;
        }

        public static Func<double, int?> LireLaTailleDeWindows
        {
            get => s_readWindowsSize;
            set => s_readWindowsSize = value;
        }

        public static IReadOnlyList<string> Cles => s_keys;

        public int Pixels => _current?.Pixels ?? 0;

        public CursorSettings Reglages => _settings;

        public PointerController? ChoixDuJoueur
        {
            get => _choice;
            set
            {
                if (ReferenceEquals(value, _choice))
                {
                    return;
                }

                // Moves the Change subscription to the new controller, then re-evaluates the
                // settings, which may swap the whole cursor set.
                if (_choice is not null)
                {
                    _choice.Change -= this.OnChoiceChanged;
                }

                _choice = value;

                if (value is not null)
                {
                    value.Change += this.OnChoiceChanged;
                }

                this.RefreshSettings();
            }
        }

        public bool Dore => _current is { Systeme: false };

        public int ImageMontree => _frame;

        public GlintTracker Partition => _glint;

        public FormeDuCurseur? FormFromCursor(Cursor? cursor) => _current?.FormOf(cursor);

        public Cursor? CursorForForm(FormeDuCurseur form) => _current?.CursorFor(form);

        public string DescribeState()
        {
            // Faits is summed over baked sets only; the system set bakes nothing.
            return $"curseurs {(Dore ? $"{Pixels} px" : $"adaptatifs, taille imposee : {_settings.RaisonLisible}")} ; refletes : {_glint.RefletsJoues} joues, {_glint.RefletsInterrompus} interrompus ; curseurs refaits depuis le depart : {_cache.Values.Sum(cache => cache.Faits)} ; dernier coup : {_stopwatch.Elapsed.TotalMilliseconds:0.0} ms";
        }

        /// <summary>
        /// While a frame is shown the effect keeps 30 images per second; otherwise the tracker says
        /// whether a glint could start.
        /// </summary>
        public int ImagesParSeconde(double time) => _frame >= 0 ? 30 : _glint.PreviewFrames(time, RenderContext.ToReflectionTime(time), this.CanAnimate());

        public double ProchaineImage(double time) => _frame >= 0 ? time : _glint.NextGlintTime(time, RenderContext.ToReflectionTime(time), this.CanAnimate());

        public void Battre(double time)
        {
            // During a glint, only the locked target must still exist; before one starts, a
            // suitable element must be under the pointer.
            bool canShow = this.CanAnimate()
                && (_glint.EnCours ? _target is not null : this.TryGetHoveredTarget(out _, out _));

            this.ShowFrame(_glint.GetGlintFrame(time, RenderContext.ToReflectionTime(time), canShow));
        }

        public void Figer()
        {
            this.ResetGlint();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            this.ResetGlint();

            if (_choice is not null)
            {
                _choice.Change -= this.OnChoiceChanged;
            }

            _scheduler.RemoveEffect(this);
            _window.RemoveHandler(InputElement.PointerMovedEvent, this.OnPointerMoved);
            _window.RemoveHandler(InputElement.PointerPressedEvent, this.OnPointerPressed);
            _window.RemoveHandler(InputElement.PointerReleasedEvent, this.OnPointerReleased);
            _window.PointerExited -= this.OnPointerExited;
            _window.ScalingChanged -= this.OnScalingChanged;
            _window.Activated -= this.OnActivated;
            _window.PropertyChanged -= this.OnWindowPropertyChanged;

            foreach (CursorCache cache in _cache.Values)
            {
                cache.Dispose();
            }

            _cache.Clear();
            _systemSet?.Dispose();
            _systemSet = null;
            _current = null;
        }

        private void ApplyCursors()
        {
            if (_disposed)
            {
                return;
            }

            bool first = _current is null;
            double scaling = _window.RenderScaling;
            // The pixel size depends on the render scaling and on the size read from the system
            // for that scaling.
            int pixels = CursorPainter.TailleEnPixels(scaling, LireLaTailleDeWindows(scaling));

            _stopwatch.Restart();

            CursorCache set;

            try
            {
                // A Dore set is taken from _cache, or built and stored under its size; otherwise
                // the single system set is created when first needed.
                set = _settings.Dore
                    ? (_cache.TryGetValue(pixels, out CursorCache? cached)
                        ? cached
                        : (_cache[pixels] = new CursorCache(pixels)))
                    : (_systemSet ?? (_systemSet = CursorCache.CreateSystemSet()));
            }
            finally
            {
                _stopwatch.Stop();
            }

            // The same set means the resources and the window cursor are already right, so nothing
            // is reset or logged.
            if (ReferenceEquals(set, _current))
            {
                return;
            }

            // Any bound frame belongs to the old set, so the glint is dropped before the swap.
            this.ResetGlint();
            _current = set;

            for (int index = 0; index < s_keys.Count; index++)
            {
                _window.Resources[s_keys[index]] = set.CursorFor((FormeDuCurseur)index);
            }

            _window.Cursor = set.CursorFor(FormeDuCurseur.Fleche);

            string timing;

            // Timing is only reported for the first set chosen after construction.
            if (!first)
            {
                timing = string.Empty;
            }
            else
            {
                timing = $" ; les trajets passent a quel que jeu {_stopwatch.Elapsed.TotalMilliseconds:0.0} ms";
            }

            global::Launcher.Logger log = global::Launcher.Logger.Courant;
            string message = Dore ? $"taille {pixels} px (echelle {scaling * 100:0}% — {timing})" : $"taille imposee : {_settings.RaisonLisible}";
            log.Informer(message);
        }

        private bool CanAnimate()
        {
            // Glints need a baked set, the effect switched on, and a scheduler that is not at
            // rest.
            return !_disposed && Dore && !_isOff() && !_scheduler.AuRepos;
        }

        /// <summary>
        /// Le controle sous le pointeur, s'il porte un de nos curseurs animables et reste assez simple.
        /// </summary>
        private bool TryGetHoveredTarget(out InputElement? target, out FormeDuCurseur form)
        {
            target = null;
            form = FormeDuCurseur.Fleche;

            // Rejects the element when its cursor is not from the current set, when its form plays
            // no glint, or when it has more than 64 visual descendants. Take(65) stops the walk
            // one past the limit, so a control with 100 descendants counts 65 and is rejected.
            if (_current is null
                || _window.GetValue(TopLevel.PointerOverElementProperty) is not InputElement hovered
                || _current.FormOf(hovered.Cursor) is not FormeDuCurseur hoveredForm
                || !CursorPainter.JoueLeReflet(hoveredForm)
                || Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(hovered).Take(65).Count() > MaxVisualDescendants)
            {
                return false;
            }

            target = hovered;
            form = hoveredForm;
            return true;
        }

        private void ShowFrame(int frame)
        {
            if (frame < 0 || _current is null)
            {
                this.ClearFrame();
                return;
            }

            // The target is locked on the first frame and kept for the whole glint; if none is
            // found, the tracker is interrupted so it does not run on with nothing to show.
            if (_target is null)
            {
                if (!this.TryGetHoveredTarget(out InputElement? hovered, out FormeDuCurseur form) || hovered is null)
                {
                    _glint.Interrupt();
                    return;
                }

                _target = hovered;
                _targetForm = form;
            }

            // The same frame comes back over several ticks, so an unchanged frame skips both the
            // bake and the rebinding.
            if (frame == _frame)
            {
                return;
            }

            _stopwatch.Restart();
            Cursor cursor = _current!.GetFrame(_targetForm, frame);
            _stopwatch.Stop();

            IDisposable? previous = _cursorBinding;
            // The new value is set before the previous binding is released, so the element never
            // falls back to its own cursor between two frames.
            _cursorBinding = _target!.SetValue(InputElement.CursorProperty, cursor, BindingPriority.Animation);
            previous?.Dispose();
            _frame = frame;
        }

        private void ClearFrame()
        {
            // Releasing the Animation-priority value lets the element's own Cursor show again.
            _cursorBinding?.Dispose();
            _cursorBinding = null;
            _target = null;
            _frame = -1;
        }

        private void ResetGlint()
        {
            _glint.Interrupt();
            this.ClearFrame();
        }

        private void OnPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            bool wasAbsent = !_glint.Present;
            Point position = e.GetPosition(_window);

            // A flick only ends a glint whose frame is on screen; otherwise it just restarts the
            // hold delay inside the tracker.
            if (_glint.TrackMove(_scheduler.Maintenant, position.X, position.Y) && _frame >= 0)
            {
                this.ResetGlint();
            }

            // The first move after entering wakes the scheduler so it can plan a glint.
            if (wasAbsent)
            {
                _scheduler.RaiseWakeRequested();
            }
        }

        private void OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Pressing blocks glints until release and restarts the hold delay; releasing does not
            // restart it, so the delay counts from the press.
            _glint.SetPressed(_scheduler.Maintenant, true);
            this.ResetGlint();
        }

        private void OnPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e) => _glint.SetPressed(_scheduler.Maintenant, false);

        private void OnPointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            // Forgets position and presence, so the next move is treated as an entry.
            _glint.Reset();
            this.ResetGlint();
        }

        private void OnScalingChanged(object? sender, System.EventArgs e) => this.ApplyCursors();

        private void OnActivated(object? sender, System.EventArgs e) => this.RefreshSettings();

        private void OnChoiceChanged(object? sender, System.EventArgs e) => this.RefreshSettings();

        private void RefreshSettings()
        {
            // Without a controller, the player's choice defaults to Dore; cursors are only
            // reapplied when the combined settings differ.
            CursorSettings settings = LireLesReglages().AvecLeChoixDuJoueur(_choice?.Dore ?? true);

            if (settings != _settings)
            {
                _settings = settings;
                this.ApplyCursors();
            }
        }

        private void OnWindowPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
        {
            // Hovering another element mid-glint drops the glint, since the bound frame belongs to
            // the old target.
            if (e.Property == Avalonia.Controls.TopLevel.PointerOverElementProperty
                && _target is not null
                && !ReferenceEquals(e.NewValue, _target))
            {
                this.ResetGlint();
            }
        }
    }
}
