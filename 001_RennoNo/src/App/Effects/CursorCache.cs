/*
 * Holds one cursor per FormeDuCurseur for a given pixel size, indexed by the enum's numeric value,
 * and adds animation frames on demand for the forms where CursorPainter.JoueLeReflet is true.
 * Every image goes through Bake, which turns it into a native cursor and counts the bake in Faits.
 * A second, private constructor wraps the four platform standard cursors with no frames and marks
 * the set as system. FormOf maps a cursor back to its form by reference, and Dispose releases
 * every still cursor and every frame baked so far.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RennoNo.Curseurs;
using SkiaSharp;

namespace App.Effects
{
    /// <summary>
    /// Les curseurs de l'application pour une taille donnee, cuits a la premiere occasion.
    /// </summary>
    internal sealed class CursorCache : IDisposable
    {
        private readonly Cursor[] _cursors;

        /// <summary>
        /// One array per form: 14 slots for forms that play the glint, empty otherwise; slots stay
        /// null until GetFrame bakes them.
        /// </summary>
        private readonly Cursor[][] _frames;
        private readonly int _pixels;
        private readonly bool _isSystem;

        private int _baked;

        public CursorCache(int pixels)
        {
            _pixels = pixels;

            FormeDuCurseur[] forms = ((FormeDuCurseur[])Enum.GetValues(typeof(FormeDuCurseur)));
            _cursors = new Cursor[forms.Length];
            _frames = new Cursor[forms.Length][];
            foreach (FormeDuCurseur form in forms)
            {
                // Frame -1 gives the still cursor that CursorFor returns; frames 0 to 13 are baked
                // later, on first request.
                _cursors[(int)form] = this.Bake(CursorPainter.Dessiner(form, pixels, -1));
                _frames[(int)form] = new Cursor[CursorPainter.JoueLeReflet(form) ? 14 : 0];
            }
        }

        private CursorCache(Cursor[] formes)
        {
            _cursors = formes;
            _frames = formes.Select(static _ => Array.Empty<Cursor>()).ToArray();
            _isSystem = true;
        }

        public int Pixels => _pixels;

        public bool Systeme => _isSystem;

        public int Faits
        {
            get => _baked;
            private set => _baked = value;
        }

        /// <summary>
        /// The order must follow FormeDuCurseur's numeric values, since CursorFor indexes this
        /// array by (int)form; Pixels stays 0 for this set.
        /// </summary>
        public static CursorCache CreateSystemSet() => new(new Cursor[]
        {
            new(StandardCursorType.Arrow),
            new(StandardCursorType.Hand),
            new(StandardCursorType.Ibeam),
            new(StandardCursorType.No),
        });

        public Cursor CursorFor(FormeDuCurseur form) => _cursors[(int)form];

        /// <returns>
        /// La forme dont vient le curseur donne, ou rien s'il n'est pas de ce lot.
        /// </returns>
        public FormeDuCurseur? FormOf(Cursor? cursor)
        {
            if (cursor is null)
            {
                return null;
            }

            for (int index = 0; index < _cursors.Length; index++)
            {
                // The cursor is non-null here, so the null slots of frames not yet baked never
                // match.
                if (ReferenceEquals(_cursors[index], cursor) || Array.IndexOf(_frames[index], cursor) >= 0)
                {
                    return (FormeDuCurseur)index;
                }
            }

            return null;
        }

        public Cursor GetFrame(FormeDuCurseur form, int frame)
        {
            Cursor[] frames = _frames[(int)form];
            // Out-of-range frames, including -1 and any frame of a form with no slots, fall back
            // to the still cursor.
            if (frame < 0 || frame >= frames.Length)
            {
                return this.CursorFor(form);
            }

            return frames[frame] ??= this.Bake(CursorPainter.Dessiner(form, Pixels, frame));
        }

        public void Dispose()
        {
            foreach (Cursor cursor in _cursors)
            {
                cursor.Dispose();
            }

            foreach (Cursor[] frames in _frames)
            {
                foreach (Cursor frame in frames)
                {
                    frame?.Dispose();
                }
            }
        }

        /// <summary>
        /// Le curseur natif, qui copie les pixels dans sa propre memoire : l'image n'a pas a lui survivre.
        /// </summary>
        private Cursor Bake(CursorImage image)
        {
            using (image)
            {
                SKBitmap pixels = image.Pixels;

                using Bitmap bitmap = new(PixelFormat.Bgra8888, AlphaFormat.Premul, pixels.GetPixels(), new PixelSize(pixels.Width, pixels.Height), new Vector(96, 96), pixels.RowBytes);
                // Counted once per baked cursor, so a new set starts with one count per form, and
                // each first request of a frame adds one.
                Faits = this.Faits + 1;

                return new Cursor(bitmap, new PixelPoint(image.PointChaud.X, image.PointChaud.Y));
            }
        }
    }
}
