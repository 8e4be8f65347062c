using System;
using SkiaSharp;

namespace App.Effects;

/// <summary>Un texte peint sur un canevas Skia : mesuré, touché, puis dessiné image après image.</summary>
public interface ICanvasRenderer : IDisposable
{
    MeasureResult Prepare(TextInput input);

    bool HitTest(double x, double y, MeasureResult measure);

    void Draw(SKCanvas canvas, float scale, TextInput input, MeasureResult measure, AnimationFrame frame, bool selected);
}
