/*
 * Works out the area an animated glow over a shutter-style logo will cover, and holds the helpers
 * that build its strokes, sparkles and prism. GetBounds fetches cached outline measures for the
 * layout (rebuilt only when a different layout instance arrives), then merges the bounds of each
 * stroke batch, each sparkle square, the prism and the hover square. Strokes are tails that slide
 * along each outline as the phase runs from 0 to 1 and then fade out; sparkles depend on the phase
 * alone. While hovering, only corners marked EnHaut and blades marked Horizon take part. The
 * painter owns its cached geometry and must be disposed.
 */
using System;
using System.Collections.Generic;
using Localization;
using RennoNo.Effets;
using SkiaSharp;

namespace App.Effects;

public sealed class CockpitPainter : IDisposable
{
	/// <summary>Demi-côté de la zone de survol autour du pointeur, en px.</summary>
	public const float HitRadius = 95f;
	/// <summary>Rayon d'une étincelle, en px.</summary>
	public const float SparkleRadius = 11f;
	/// <summary>
	/// Scales positive sparkle radii in SparkleBounds before a 1 px margin is added.
	/// </summary>
	private const float SparkleGrowth = 1.2f;
	/// <summary>
	/// Passed negated, so SparkleBounds takes it as an exact half-size.
	/// </summary>
	private const float ScanRadius = 26f;
	/// <summary>
	/// Phase span after 1 over which stroke power drops from 1 to 0.
	/// </summary>
	private const double FadeDuration = 0.25;
	private const float TailFraction = 0.75f;

	/// <summary>Ambre chaud.</summary>
	private static readonly SKColor HotAmber = new(0xFF, 0xE6, 0xA6);
	/// <summary>Blanc chaud.</summary>
	private static readonly SKColor WarmWhite = new(0xFF, 0xFA, 0xF0);
	/// <summary>Dégradé chaud : crème, ambre, puis orange transparent.</summary>
	private static readonly SKColor[] WarmGradient =
	[
		new(0xFF, 0xF6, 0xD6, 0xF2),
		new(0xFF, 0xD5, 0x8A, 0x73),
		new(0xFF, 0x9A, 0x3C, 0x00),
	];
	/// <summary>Positions des couleurs du dégradé chaud, sur l'espace ramené à (0;0)-(100%;100%).</summary>
	private static readonly float[] WarmGradientStops = [0f, 0.35f, 1f];
	/// <summary>Couleurs du dégradé du prisme, dans l'ordre.</summary>
	private static readonly SKColor[] PrismColors = [new(0xFF, 0xF4, 0xD2, 0xBF), new(0xFF, 0xBE, 0x5A, 0x00)];
	/// <summary>Positions des couleurs du prisme, sur l'espace ramené à (0;0)-(100%;100%).</summary>
	private static readonly float[] PrismStops = [0f, 0.55f];
	/// <summary>Traits des coins : (longueur, épaisseur, opacité), du plus long et pâle
	/// au plus court et vif.</summary>
	private static readonly (float Longueur, float Epaisseur, float Opacite)[] CornerRecipe =
	[
		(190f, 9f, 0.16f),
		(95f, 7f, 0.32f),
		(34f, 6f, 0.72f),
	];
	/// <summary>Traits des lames : queues plus courtes.</summary>
	private static readonly (float Longueur, float Epaisseur, float Opacite)[] BladeRecipe =
	[
		(70f, 7f, 0.22f),
		(22f, 5f, 0.75f),
	];

	/// <summary>
	/// Measures built for the last layout seen; replaced and disposed when another layout instance
	/// arrives.
	/// </summary>
	private FrameGeometry? cachedGeometry;

	/// <summary>Bornes de l'effet dans le repère de l'icône, pour borner le rendu hors-champ ;
	/// <see cref="SKRect.Empty"/> si rien n'est visible.</summary>
	public SKRect GetBounds(ShutterLayout layout, PulseState state, SKPoint? pointer = null)
	{
		// The layout is needed even for the hover square, so null is rejected before any work.
		ArgumentNullException.ThrowIfNull(layout, nameof(layout));

		SKRect? hover = GetHoverBounds(layout, pointer);
		// && binds tighter than ||, so an empty layout always yields Empty, while an empty state
		// still yields the hover square.
		if (layout.Vide || state.Vide && hover is null)
		{
			return SKRect.Empty;
		}

		FrameGeometry geometry = GetGeometry(layout);
		SKRect bounds = hover ?? SKRect.Empty;
		// Starting from the hover square (or Empty), each visible element widens the result
		// through Union.
		foreach (SparkleBatch stroke in EnumerateStrokes(geometry, layout, state))
		{
			bounds = Union(bounds, stroke.Bornes);
			// Only the bounds are needed here, so each batch's segment paths are freed at once.
			stroke.DisposeTraits();
		}

		foreach ((SKPoint centre, float largeur, _) in EnumerateSparkles(layout, state))
		{
			bounds = Union(bounds, SparkleBounds(centre, largeur));
		}

		// The prism is counted whenever Appel is positive, at its fixed place in the 48×48 logo
		// space.
		if (state.Appel > 0)
		{
			using SKPath prism = CreatePrismPath();
			bounds = Union(bounds, prism.Bounds);
		}

		return bounds;
	}

	public void Dispose()
	{
		cachedGeometry?.Dispose();
	}

	/// <summary>Opacité (0-255) d'une puissance d'émission.</summary>
	private static byte ToAlpha(double power) => (byte)Math.Round(Math.Clamp(power, 0.0, 1.0) * 255.0);

	/// <summary>Contour du prisme du logo (triangle dans un carré de 48×48).</summary>
	private static SKPath CreatePrismPath()
	{
		SKPath path = new();
		// Three corners of a closed right triangle; its bounds run from (6;6) to (44;44).
		path.AddPoly([new(6f, 6f), new(44f, 6f), new(6f, 44f)], true);
		return path;
	}

	/// <summary>Le prisme : dégradé diagonal, opacité selon la puissance, mélange additif.</summary>
	private static void DrawPrism(SKCanvas canvas, double power)
	{
		using SKPath path = CreatePrismPath();
		// The gradient runs corner to corner across these bounds, so it follows the triangle's
		// diagonal.
		SKRect rect = path.Bounds;
		using SKShader shader = SKShader.CreateLinearGradient(
			new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Right, rect.Bottom),
			PrismColors, PrismStops, SKShaderTileMode.Clamp);
		using SKPaint paint = new()
		{
			Shader = shader,
			Color = SKColors.White.WithAlpha(ToAlpha(power)),
			BlendMode = SKBlendMode.Plus,
			IsAntialias = true,
		};
		canvas.DrawPath(path, paint);
	}

	/// <summary>Zone de survol autour du pointeur, si elle touche l'un des volets.</summary>
	private static SKRect? GetHoverBounds(ShutterLayout layout, SKPoint? pointer)
	{
		if (pointer is not SKPoint point || layout.Vide)
		{
			return null;
		}

		// A square 190 px wide centred on the pointer.
		SKRect zone = new(point.X - HitRadius, point.Y - HitRadius, point.X + HitRadius, point.Y + HitRadius);
		foreach (ShutterGeometry shutter in layout.Volets)
		{
			foreach (SKRect area in shutter.Zones)
			{
				// The first shutter zone it overlaps is enough; no zone overlapping means no hover
				// area.
				if (area.IntersectsWith(zone))
				{
					return zone;
				}
			}
		}

		return null;
	}

	private static SKRect Union(SKRect first, SKRect second)
	{
		// Treats an empty rectangle as "nothing yet", so a union never gets stretched to include
		// the origin.
		if (first.IsEmpty)
		{
			return second;
		}

		if (second.IsEmpty)
		{
			return first;
		}

		first.Union(second);
		return first;
	}

	/// <summary>Bornes d'une étincelle : un rayon négatif est pris tel quel, sinon élargi.</summary>
	private static SKRect SparkleBounds(SKPoint centre, float radius)
	{
		// The scan passes −26, which gives a 26 px half-size; a sparkle of 11 gives 11 × 1.2 + 1 =
		// 14.2.
		float extent = radius < 0f ? -radius : radius * SparkleGrowth + 1f;
		return new(centre.X - extent, centre.Y - extent, centre.X + extent, centre.Y + extent);
	}

	/// <summary>Portion du contour entre deux longueurs, ou null si elle est trop courte.</summary>
	private static SKPath? GetSegment(SKPathMeasure measure, float start, float end)
	{
		// Clamps to the path: with a length of 100 and a head at 50, a 190 px tail covers 0 to 50.
		float from = Math.Max(0, start);
		float to = Math.Min(measure.Length, end);
		// Once the head has passed the end by more than the tail's length, the range is empty or
		// reversed and nothing is drawn.
		if (to - from < 0.01f)
		{
			return null;
		}

		SKPath segment = new();
		// startWithMoveTo is true, so each segment begins as its own contour.
		if (!measure.GetSegment(from, to, segment, true))
		{
			segment.Dispose();
			return null;
		}

		return segment;
	}

	/// <summary>Puissance des traits : pleine jusqu'à la phase 1, puis s'éteint en douceur
	/// (smoothstep) sur <see cref="FadeDuration"/>.</summary>
	private static double Fade(double phase)
	{
		if (phase <= 1)
		{
			return 1; // plateau jusqu'à la phase 1
		}

		// Smoothstep on the fraction of the fade elapsed: phase 1.125 gives t = 0.5 and power 0.5;
		// from phase 1.25 on, power is 0.
		double t = Math.Clamp((phase - 1) / FadeDuration, 0, 1);
		return 1 - t * t * (3 - 2 * t);
	}

	/// <summary>Les traits des coins, puis ceux des lames, pour la phase courante.</summary>
	private static IEnumerable<SparkleBatch> EnumerateStrokes(FrameGeometry geometry, ShutterLayout layout, PulseState state)
	{
		// Negative phases stop before Fade runs; a fully faded phase stops here too, so no empty
		// batches are built.
		if (state.Phase < 0 || Fade(state.Phase) is var power && power <= 0)
		{
			yield break;
		}

		for (int index = 0; index < layout.Eclats.Count; index++)
		{
			// « Curseur sur un autre élément » : les autres coins se taisent.
			if (state.Survol && !layout.Eclats[index].EnHaut)
			{
				continue;
			}

			// Measures and layout entries share an index because both lists come from the same
			// layout in the same order.
			if (BuildStroke(geometry.MesuresDesCoins[index], CornerRecipe, state.Phase, power) is { } stroke)
			{
				yield return stroke;
			}
		}

		for (int index = 0; index < layout.Lames.Count; index++)
		{
			if (state.Survol && !layout.Lames[index].Horizon)
			{
				continue;
			}

			if (BuildStroke(geometry.MesuresDesLames[index], BladeRecipe, state.Phase, power) is { } stroke)
			{
				yield return stroke;
			}
		}
	}

	/// <summary>Les traits d'un contour à la phase donnée, avec leurs bornes gonflées du
	/// pinceau ; null si aucun trait n'est visible.</summary>
	private static SparkleBatch? BuildStroke(SKPathMeasure measure, (float Longueur, float Epaisseur, float Opacite)[] recette, double phase, double power)
	{
		// The head of the tail moves in proportion to the outline's length, so at phase 1 it sits
		// at the end and, after that, the tails slide off the end.
		float head = (float)(phase * measure.Length);
		List<(SKPath Trait, float Epaisseur, float Opacite)> traits = new(recette.Length);
		SKRect bounds = SKRect.Empty;
		foreach ((float length, float width, float opacity) in recette)
		{
			SKPath? segment = GetSegment(measure, head - length, head);
			if (segment is not null)
			{
				SKRect rect = segment.TightBounds;
				// Each side grows by the full stroke width, so the bounds hold the whole brush.
				rect.Inflate(width, width);
				bounds = Union(bounds, rect);
				// The recipe's opacity is scaled by the fade power.
				traits.Add((segment, width, (float)(opacity * power)));
			}
		}

		// A batch is returned only if at least one tail is visible; the caller owns the segment
		// paths.
		return traits.Count == 0 ? null : new SparkleBatch(traits, bounds);
	}

	private static IEnumerable<(SKPoint Centre, float Largeur, double Opacite)> EnumerateSparkles(ShutterLayout layout, PulseState state)
	{
		if (state.Phase < 0)
		{
			yield break;
		}

		// Scan : un trait s'élargit à partir du centre puis s'efface.
		double scan = TitleWaveMath.SinePulse((state.Phase - 0.85) / 0.45);
		if (scan > 0)
		{
			// The negative width marks this entry as the scan for SparkleBounds.
			yield return new(new(layout.Centre, 3f), -ScanRadius, scan);
		}

		double glow = TitleWaveMath.SinePulse((state.Phase - 0.92) / 0.38);
		// No glow value means neither the blade stars nor the centre sparkles appear.
		if (glow <= 0)
		{
			yield break;
		}

		// Les étoiles des lames d'abord, puis le centre.
		foreach (SegmentRecord blade in layout.Lames)
		{
			if (state.Survol && !blade.Horizon)
			{
				continue;
			}

			yield return new(blade.Etoile, SparkleRadius, glow);
		}

		yield return new(new(layout.Centre, 6f), SparkleRadius, glow);

		if (state.Survol)
		{
			yield break;
		}

		// A lower centre sparkle, 34.5 px above the bottom of the layout, is left out while
		// hovering.
		yield return new(new(layout.Centre, layout.Hauteur - 34.5f), SparkleRadius, glow);
	}

	private FrameGeometry GetGeometry(ShutterLayout layout)
	{
		// Matched by reference, so an equal but separate layout instance still rebuilds
		// everything.
		if (cachedGeometry != null && ReferenceEquals(cachedGeometry.Cadre, layout))
		{
			return cachedGeometry;
		}

		// The old measures and paths are freed before being replaced.
		cachedGeometry?.Dispose();
		cachedGeometry = new FrameGeometry(layout);
		return cachedGeometry;
	}

	private sealed class SparkleBatch
	{
		/// <summary>
		/// Takes ownership of the segment paths until DisposeTraits.
		/// </summary>
		public SparkleBatch(List<(SKPath Trait, float Epaisseur, float Opacite)> traits, SKRect bornes)
		{
			Traits = traits;
			Bornes = bornes;
		}

		public List<(SKPath Trait, float Epaisseur, float Opacite)> Traits { get; }

		public SKRect Bornes { get; }

		public void DisposeTraits()
		{
			foreach ((SKPath trait, _, _) in Traits)
			{
				trait.Dispose();
			}

			// Clearing makes a second call do nothing.
			Traits.Clear();
		}
	}

	private sealed class FrameGeometry : IDisposable
	{
		/// <summary>
		/// Paths created for the measures, kept so they can be freed along with them.
		/// </summary>
		private readonly List<SKPath> ownedPaths = new();

		public FrameGeometry(ShutterLayout cadre)
		{
			Cadre = cadre;
			// Winding fill, so overlapping shutter outlines fill as one shape.
			FillPath = new SKPath { FillType = SKPathFillType.Winding };
			foreach (ShutterGeometry shutter in cadre.Volets)
			{
				foreach (SKPoint[] outline in shutter.Outlines)
				{
					FillPath.AddPoly(outline, true);
				}
			}

			MesuresDesCoins = new List<SKPathMeasure>();
			foreach (PointPath corner in cadre.Eclats)
			{
				MesuresDesCoins.Add(CreateMeasure(corner.Points));
			}

			MesuresDesLames = new List<SKPathMeasure>();
			foreach (SegmentRecord blade in cadre.Lames)
			{
				// Each blade becomes a horizontal line at Y from Racine to Pointe.
				MesuresDesLames.Add(CreateMeasure([new SKPoint(blade.Racine, blade.Y), new SKPoint(blade.Pointe, blade.Y)]));
			}
		}

		public ShutterLayout Cadre { get; }

		public SKPath FillPath { get; }

		public List<SKPathMeasure> MesuresDesCoins { get; }

		public List<SKPathMeasure> MesuresDesLames { get; }

		public void Dispose()
		{
			foreach (SKPathMeasure measure in MesuresDesCoins)
			{
				measure.Dispose();
			}

			foreach (SKPathMeasure measure in MesuresDesLames)
			{
				measure.Dispose();
			}

			foreach (SKPath path in ownedPaths)
			{
				path.Dispose();
			}

			FillPath.Dispose();
		}

		private SKPathMeasure CreateMeasure(IReadOnlyList<SKPoint> points)
		{
			SKPath path = new();
			// Requires at least one point.
			path.MoveTo(points[0]);
			for (int index = 1; index < points.Count; index++)
			{
				path.LineTo(points[index]);
			}

			ownedPaths.Add(path);
			// Open measure (not force-closed), so a tail stops at the last point rather than
			// wrapping back to the first.
			return new SKPathMeasure(path, false, 1f);
		}
	}
}

/// <summary>Un mot en cours, avec son gabarit, sa progression et sa légende.</summary>
public readonly record struct TextInput(string Texte, GabaritDuMot Gabarit, double Progression, string Legende)
{
	/// <summary>Aucun mot en cours : état au repos.</summary>
	public bool Vide => string.IsNullOrEmpty(Texte);
}

/// <summary>Mesure d'un mot, en px : largeur, corps, interlettrage, largeur du texte et décalage.</summary>
public readonly record struct MeasureResult(float Largeur, float Corps, float Interlettrage, float LargeurDuTexte, float Decalage)
{
	/// <summary>Aucun glyphe retenu : état au repos.</summary>
	public bool Vide => Largeur <= 0;
}
