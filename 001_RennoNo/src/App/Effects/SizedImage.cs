using SkiaSharp;

namespace App.Effects;

/// <summary>Une image réduite, avec la taille de l'image d'où elle vient.</summary>
public sealed record SizedImage(SKImage Image, SKSize Taille);
