using SkiaSharp;

namespace Localization;

/// <summary>
/// Le tracé retenu pour un volet, dans ses unités d'origine.
/// </summary>
public sealed class ShutterGeometry
{
	private readonly RennoNo.Effets.SensDuVolet sens;
	private readonly System.Collections.Generic.List<SkiaSharp.SKPoint[]> outlines = new();
	private readonly System.Collections.Generic.List<SkiaSharp.SKPoint[]> edgeOutlines = new();
	private readonly System.Collections.Generic.List<SkiaSharp.SKPoint[]> faces = new();
	private readonly System.Collections.Generic.List<System.ValueTuple<SkiaSharp.SKPoint, SkiaSharp.SKPoint, System.Single>> fillets = new();
	private readonly System.Collections.Generic.List<SkiaSharp.SKPoint[]> graveDiamonds = new();
	private readonly System.Collections.Generic.List<System.ValueTuple<SkiaSharp.SKPoint, SkiaSharp.SKPoint>> joints = new();
	private readonly System.Collections.Generic.List<SkiaSharp.SKRect> zones = new();
	private readonly System.Collections.Generic.List<SkiaSharp.SKRect> edgeZones = new();

	internal ShutterGeometry(RennoNo.Effets.SensDuVolet sens)
	{
		this.sens = sens;
	}

	/// <summary>Le côté du volet.</summary>
	public RennoNo.Effets.SensDuVolet Sens => sens;

	/// <summary>Les tracés extérieurs du volet.</summary>
	public System.Collections.Generic.IReadOnlyList<SkiaSharp.SKPoint[]> Outlines => outlines;

	/// <summary>Les tracés extérieurs qui touchent le bord.</summary>
	public System.Collections.Generic.IReadOnlyList<SkiaSharp.SKPoint[]> OrDuBord => edgeOutlines;

	/// <summary>Indique si le volet porte une colonne.</summary>
	public System.Boolean AUneColonne { get; private set; }

	/// <summary>Les faces du volet.</summary>
	public System.Collections.Generic.IReadOnlyList<SkiaSharp.SKPoint[]> Faces => faces;

	/// <summary>Les filets, chacun tracé entre deux points.</summary>
	public System.Collections.Generic.IReadOnlyList<System.ValueTuple<SkiaSharp.SKPoint, SkiaSharp.SKPoint, System.Single>> Filets => fillets;

	/// <summary>Les losanges gravés.</summary>
	public System.Collections.Generic.IReadOnlyList<SkiaSharp.SKPoint[]> LosangesGraves => graveDiamonds;

	/// <summary>Les joints, chacun entre deux points.</summary>
	public System.Collections.Generic.IReadOnlyList<System.ValueTuple<SkiaSharp.SKPoint, SkiaSharp.SKPoint>> Joints => joints;

	/// <summary>Les rectangles découpés pour former le cadre.</summary>
	public System.Collections.Generic.IReadOnlyList<SkiaSharp.SKRect> Zones => zones;

	/// <summary>Les rectangles découpés qui touchent le bord.</summary>
	public System.Collections.Generic.IReadOnlyList<SkiaSharp.SKRect> ZonesDuBord => edgeZones;

	/// <summary>Ajoute un tracé extérieur qui touche le bord.</summary>
	internal void AddOutlineWithEdge(SkiaSharp.SKPoint[] trace)
	{
		outlines.Add(trace);
		edgeOutlines.Add(trace);
	}

	/// <summary>Ajoute le tracé extérieur d'une colonne.</summary>
	internal void AddOutlineSingleColumn(SkiaSharp.SKPoint[] trace)
	{
		outlines.Add(trace);
		AUneColonne = true;
	}

	/// <summary>Ajoute une face.</summary>
	internal void AddFace(SkiaSharp.SKPoint[] face) => faces.Add(face);

	/// <summary>Ajoute un filet.</summary>
	internal void AddFillet(SkiaSharp.SKPoint debut, SkiaSharp.SKPoint fin, System.Single force) => fillets.Add((debut, fin, force));

	/// <summary>Ajoute un losange gravé.</summary>
	internal void AddGraveDiamond(SkiaSharp.SKPoint[] losange) => graveDiamonds.Add(losange);

	/// <summary>Ajoute un joint.</summary>
	internal void AddJoint(SkiaSharp.SKPoint debut, SkiaSharp.SKPoint fin) => joints.Add((debut, fin));

	/// <summary>Ajoute une zone qui touche le bord, bornée par la surface donnée.</summary>
	internal void AddZone(System.Single gauche, System.Single haut, System.Single droite, System.Single bas, System.Single largeur, System.Single hauteur)
	{
		SkiaSharp.SKRect zone = new(
			System.Math.Max(0f, gauche),
			System.Math.Max(0f, haut),
			System.Math.Min(largeur, droite),
			System.Math.Min(hauteur, bas));
		if (zone.Width > 0f && zone.Height > 0f)
		{
			zones.Add(zone);
			edgeZones.Add(zone);
		}
	}

	/// <summary>Ajoute une zone, bornée par la surface donnée.</summary>
	internal void AddZoneWithoutEdge(System.Single gauche, System.Single haut, System.Single droite, System.Single bas, System.Single largeur, System.Single hauteur)
	{
		SkiaSharp.SKRect zone = new(
			System.Math.Max(0f, gauche),
			System.Math.Max(0f, haut),
			System.Math.Min(largeur, droite),
			System.Math.Min(hauteur, bas));
		if (zone.Width > 0f && zone.Height > 0f)
		{
			zones.Add(zone);
		}
	}
}
