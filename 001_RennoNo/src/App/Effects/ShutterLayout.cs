/*
 * Builds the outline geometry of four frame shutters (left, right, top, bottom) for a given size,
 * plus the blades, glow rectangles and haze shapes that tie cards and line spans to the side
 * shutters. Create is the only builder. It fixes width, height, centre X and horizon Y, draws the
 * fixed parts of each ShutterGeometry and records the horizon blades in _lames. It then lets
 * AjouterCartes add per-card elbows, after which AjouterVerre reads _lames back, so blade records
 * must exist before the glow is computed. AjouterVoiles works only from the line spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using RennoNo.Effets;
using SkiaSharp;
namespace App.Effects;
 public sealed class ShutterLayout
 {
  /// <summary>
  /// ShoulderDrop also sets the lowest Y a card elbow or rail may reach, counted up from the bottom
  /// edge.
  /// </summary>
  public const float InsetSmall=6,ShoulderDrop=58,ArmHeight=37.8f,RailLength=212,TopBand=48,BottomBand=38,HandleOffset=148,Margin=4,TickOffset=9,PinRadius=3.2f,ShortTick=9,CornerReach=24,LowerInset=34.5f;
  private readonly float _largeur,_hauteur,_centre,_horizon;
  /// <summary>
  /// Both stay 0 unless Create receives a non-empty card or line list.
  /// </summary>
  private int _signatureDesCartes,_signatureDesLignes;
  /// <summary>
  /// The array order must match the numeric values of SensDuVolet, because GetShutter indexes it by
  /// casting the enum.
  /// </summary>
  private readonly ShutterGeometry[] _volets=[new ShutterGeometry(SensDuVolet.Gauche),new ShutterGeometry(SensDuVolet.Droite),new ShutterGeometry(SensDuVolet.Haut),new ShutterGeometry(SensDuVolet.Bas)];
  private readonly List<PointPath> _eclats=new();
  private readonly List<SegmentRecord> _lames=new();
  private readonly List<GlowStyle> _verres=new();
  private readonly List<CardShapes> _voiles=new();
  private ShutterLayout(float largeur,float hauteur,float centre,float horizon){_largeur=largeur;_hauteur=hauteur;_centre=centre;_horizon=horizon;}
  public float Largeur=>_largeur;
  public float Hauteur=>_hauteur;
  public float Centre=>_centre;
  public float Horizon=>_horizon;
  public IReadOnlyList<GlowStyle> Verres=>_verres;
  public int SignatureDesCartes{get => _signatureDesCartes;private set => _signatureDesCartes=value;}
  public IReadOnlyList<CardShapes> Voiles=>_voiles;
  public int SignatureDesLignes{get => _signatureDesLignes;private set => _signatureDesLignes=value;}
  public IReadOnlyList<ShutterGeometry> Volets=>_volets;
  public IReadOnlyList<PointPath> Eclats=>_eclats;
  public IReadOnlyList<SegmentRecord> Lames=>_lames;
  /// <summary>
  /// True only for the layout Create returns on invalid sizes.
  /// </summary>
  public bool Vide=>Largeur<=0||Hauteur<=0;
  public ShutterGeometry GetShutter(SensDuVolet sens)=>_volets[(int)sens];

  public static ShutterLayout Create(double largeurDemandee,double hauteurDemandee,TileLayout placement,IReadOnlyList<CardEdgeBounds>? cartes=null,IReadOnlyList<CardEdgeSpan>? lignes=null)
  {
   // NaN, infinite, zero or negative sizes yield an all-zero layout with no geometry added.
   if(!double.IsFinite(largeurDemandee)||!double.IsFinite(hauteurDemandee)||largeurDemandee<=0||hauteurDemandee<=0)return new ShutterLayout(0,0,0,0);
   // With an empty placement an 800x600 frame gets centre 400 and horizon 132 (0.22 of the
   // height).
   float largeur=(float)largeurDemandee,hauteur=(float)hauteurDemandee,centre=placement.Vide?largeur/2:(float)placement.CentreX,horizon=placement.Vide?hauteur*.22f:(float)placement.BarreY;ShutterLayout volets=new ShutterLayout(largeur,hauteur,centre,horizon);
   bool cartesAGauche=cartes!=null&&cartes.Any(v=>v.Cote==CoteDUneCarte.Gauche),cartesADroite=cartes!=null&&cartes.Any(v=>v.Cote==CoteDUneCarte.Droite);
   // Points at -10 lie outside the frame so the outline fully covers the corner.
   ShutterGeometry gauche=volets.GetShutter(SensDuVolet.Gauche);gauche.AddOutlineWithEdge(new[]{new SKPoint(-10,-10),new SKPoint(6,6),new SKPoint(6,hauteur-42),new SKPoint(-10,hauteur-ShoulderDrop)});
   foreach(float y in new[]{.316f*hauteur,.826f*hauteur})gauche.AddJoint(new SKPoint(-2,y),new SKPoint(6,y+8));gauche.AddZone(0,0,CornerReach,hauteur,largeur,hauteur);
   // The horizon blade runs from the left edge to 148 units left of centre, and its zone is an
   // edge-free strip from 7 above to 5 below the horizon.
   if(cartesAGauche){AjouterLame(gauche,6,centre-HandleOffset,horizon,true);gauche.AddZoneWithoutEdge(CornerReach,horizon-7,centre-HandleOffset+14,horizon+5,largeur,hauteur);}
   ShutterGeometry droite=volets.GetShutter(SensDuVolet.Droite);droite.AddOutlineWithEdge(new[]{new SKPoint(largeur-6,6),new SKPoint(largeur+10,-10),new SKPoint(largeur+10,hauteur-BottomBand),new SKPoint(largeur-6,hauteur-42)});
   foreach(float y in new[]{.745f*hauteur,.826f*hauteur})droite.AddJoint(new SKPoint(largeur-6,y+8),new SKPoint(largeur+2,y));droite.AddZone(largeur-CornerReach,0,largeur,hauteur,largeur,hauteur);
   if(cartesADroite){AjouterLame(droite,largeur-12,centre+HandleOffset,horizon,true);droite.AddZoneWithoutEdge(centre+HandleOffset-14,horizon-7,largeur-CornerReach,horizon+5,largeur,hauteur);}
   ShutterGeometry haut=volets.GetShutter(SensDuVolet.Haut);haut.AddOutlineWithEdge(new[]{new SKPoint(-10,-10),new SKPoint(largeur+10,-10),new SKPoint(largeur-6,6),new SKPoint(6,6)});
   // Small pentagon hanging under the top band at the centre, reaching down to y=15.
   haut.AddOutlineWithEdge(new[]{new SKPoint(centre-18,5.5f),new SKPoint(centre+18,5.5f),new SKPoint(centre+4,12.5f),new SKPoint(centre,15),new SKPoint(centre-4,12.5f)});
   haut.AddOutlineWithEdge(new[]{new SKPoint(6,6),new SKPoint(44,6),new SKPoint(6,44)});
   // Rail in the top-right corner, 212 wide at y=6 and narrowing to end at x=largeur-176 on y=48.
   haut.AddOutlineWithEdge(new[]{new SKPoint(largeur-6-RailLength,6),new SKPoint(largeur-6,6),new SKPoint(largeur-6,TopBand),new SKPoint(largeur-176,TopBand)});
   haut.AddFace(new[]{new SKPoint(largeur-211.6f,6),new SKPoint(largeur-6,6),new SKPoint(largeur-6,43.6f),new SKPoint(largeur-171.6f,43.6f)});
   haut.AddFillet(new SKPoint(largeur-167,39.5f),new SKPoint(largeur-12,39.5f),.3f);
   haut.AddOutlineWithEdge(DiamondPoints(25,4,2.6f));haut.AddOutlineWithEdge(DiamondPoints(largeur-25,4,2.6f));
   haut.AddJoint(new SKPoint(.3125f*largeur,-2),new SKPoint(.3125f*largeur+8,6));haut.AddJoint(new SKPoint(.6875f*largeur,6),new SKPoint(.6875f*largeur+8,-2));
   haut.AddZone(0,0,largeur,50,largeur,hauteur);
   ShutterGeometry bas=volets.GetShutter(SensDuVolet.Bas);bas.AddOutlineWithEdge(new[]{new SKPoint(-10,hauteur-ShoulderDrop),new SKPoint(12,hauteur-36),new SKPoint(largeur-12,hauteur-36),new SKPoint(largeur+10,hauteur-ShoulderDrop),new SKPoint(largeur+10,hauteur+10),new SKPoint(-10,hauteur+10)});
   bas.AddFace(new[]{new SKPoint(6,hauteur-ArmHeight),new SKPoint(10.8f,hauteur-33),new SKPoint(largeur-10.8f,hauteur-33),new SKPoint(largeur-6,hauteur-ArmHeight),new SKPoint(largeur-6,hauteur-6),new SKPoint(6,hauteur-6)});
   bas.AddFillet(new SKPoint(18,hauteur-28.5f),new SKPoint(largeur-18,hauteur-28.5f),.22f);bas.AddGraveDiamond(DiamondPoints(18,hauteur-28.5f,2.4f));bas.AddGraveDiamond(DiamondPoints(largeur-18,hauteur-28.5f,2.4f));
   bas.AddZone(0,hauteur-ShoulderDrop-2,largeur,hauteur,largeur,hauteur);
   // The two top paths run from each corner inward to the centre at y=3. The two lower ones bend
   // 14 in from the side and then run at hauteur-34.5 to the centre.
   volets._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(3,3),new SKPoint(centre,3)}),true));
   volets._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(largeur-3,3),new SKPoint(centre,3)}),true));
   volets._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(3,hauteur-46),new SKPoint(14,hauteur-LowerInset),new SKPoint(centre,hauteur-LowerInset)}),false));
   volets._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(largeur-3,hauteur-46),new SKPoint(largeur-14,hauteur-LowerInset),new SKPoint(centre,hauteur-LowerInset)}),false));
   // Horizon blades are recorded before AjouterCartes runs, so AjouterVerre can find them, and
   // they are marked with true in the fifth argument.
   if(cartesADroite)volets._lames.Add(new SegmentRecord(largeur-12,centre+HandleOffset,horizon,true,true,Vers(largeur-12,centre+HandleOffset,horizon)));
   if(cartesAGauche)volets._lames.Add(new SegmentRecord(6,centre-HandleOffset,horizon,false,true,Vers(6,centre-HandleOffset,horizon)));
   if(cartes!=null&&cartes.Count>0)
   {
    // Rounding to one decimal makes bounds that differ by less than that hash alike. The hash also
    // depends on card order.
    var signature=new HashCode();foreach(var carte in cartes){signature.Add(carte.Cote);signature.Add(MathF.Round(carte.Bornes.Left,1));signature.Add(MathF.Round(carte.Bornes.Top,1));signature.Add(MathF.Round(carte.Bornes.Right,1));signature.Add(MathF.Round(carte.Bornes.Bottom,1));}volets.SignatureDesCartes=signature.ToHashCode();
    // Sorting by Top is required because AjouterCartes takes the first card as the highest and the
    // last as the lowest.
    AjouterCartes(volets,droite,cartes.Where(v=>v.Cote==CoteDUneCarte.Droite).OrderBy(v=>v.Bornes.Top).ToArray(),true);
    AjouterCartes(volets,gauche,cartes.Where(v=>v.Cote==CoteDUneCarte.Gauche).OrderBy(v=>v.Bornes.Top).ToArray(),false);
   }
   if(lignes!=null&&lignes.Count>0)AjouterVoiles(volets,lignes);
   return volets;
  }
  private static void AjouterVoiles(ShutterLayout volets,IReadOnlyList<CardEdgeSpan> lignes)
  {
   // Multiplying by 2 before rounding gives half-unit precision, coarser than the card signature.
   var signature=new HashCode();foreach(var ligne in lignes){signature.Add(ligne.Cote);signature.Add(MathF.Round(ligne.Bornes.Left*2));signature.Add(MathF.Round(ligne.Bornes.Top*2));signature.Add(MathF.Round(ligne.Bornes.Right*2));signature.Add(MathF.Round(ligne.Bornes.Bottom*2));}volets.SignatureDesLignes=signature.ToHashCode();
   var limite=new SKRect(0,0,volets.Largeur,volets.Hauteur);
   foreach(var cote in new[]{CoteDUneCarte.Gauche,CoteDUneCarte.Droite})
   {
    List<SKRect> groupes=new();
    foreach(var ligne in lignes.Where(v=>v.Cote==cote))
    {
     // A line at (100,50,200,60) becomes (92,45,208,65) before clipping, and rectangles left empty
     // by the clip are dropped.
     var brume=SKRect.Inflate(ligne.Bornes,8,5);brume=SKRect.Intersect(brume,limite);
     if(brume.Width>0&&brume.Height>0)groupes.Add(brume);
    }
    if(groupes.Count==0)continue;
    float mesure=9;
    // The side's haze bound is the union of all its rectangles, grown by 9 on each side and
    // clipped to the frame.
    var bornes=SKRect.Intersect(SKRect.Inflate(groupes.Aggregate(SKRect.Union),mesure,mesure),limite);
    volets._voiles.Add(new CardShapes(cote,bornes,groupes));
   }
  }
  private static void AjouterCartes(ShutterLayout volets,ShutterGeometry volet,CardEdgeBounds[] cartes,bool aDroite)
  {
   if(cartes.Length==0)return;
   // Seeding with the horizon keeps any elbow within 12 units of the horizon blade from being
   // drawn.
   float largeur=volets.Largeur,hauteur=volets.Hauteur,rail=aDroite?largeur-12:12;var ordonnees=new List<float>{volets.Horizon};
   // The default rail span runs from 10 above the first card to 8 below the last.
   float haut=cartes[0].Bornes.Top-10,bas=cartes[^1].Bornes.Bottom+8;
   var premiere=cartes[0].Bornes;
   // A first card starting above the horizon gets an extra elbow 8.5 above it. On the right this
   // elbow starts at largeur-160 with no heel, and the rail then starts at TopBand.
   if(premiere.Top<volets.Horizon)
   {
    float ordonneeDuCoude=premiere.Top-8.5f;AjouterCoude(ordonneeDuCoude,aDroite?largeur-160:rail,aDroite?premiere.Left-18:premiere.Right+10,!aDroite);haut=aDroite?TopBand:ordonneeDuCoude-4.5f;
   }
   else haut=Math.Min(haut,volets.Horizon);
   // Each card gets a heeled elbow 2 below its bottom edge, pointing at 18 left of it on the right
   // side or 10 right of it on the left side.
   foreach(var carte in cartes)AjouterCoude(carte.Bornes.Bottom+2,rail,aDroite?carte.Bornes.Left-18:carte.Bornes.Right+10,true);
   // On a 600-high frame the rail bottom is capped at 542, and its top is floored at 48 on the
   // right or 6 on the left.
   haut=Math.Max(haut,aDroite?TopBand:InsetSmall);bas=Math.Min(bas,hauteur-ShoulderDrop);
   // The rail column is drawn only when it is more than 12 tall.
   if(bas-haut>12)volet.AddOutlineSingleColumn(aDroite?new[]{new SKPoint(largeur-12,haut+6),new SKPoint(largeur-6,haut),new SKPoint(largeur-6,bas),new SKPoint(largeur-12,bas-6)}:new[]{new SKPoint(6,haut),new SKPoint(12,haut+6),new SKPoint(12,bas-6),new SKPoint(6,bas)});
   AjouterVerre(volets,aDroite,haut,bas);

   void AjouterCoude(float y,float depart,float pointe,bool avecTalon)
   {
    // Elbows closer than 12 to an accepted Y, or outside the open range from 0 to hauteur-58, are
    // skipped entirely and leave no record.
    if(ordonnees.Any(autre=>Math.Abs(autre-y)<12)||y<=0||y>=hauteur-ShoulderDrop)return;ordonnees.Add(y);AjouterLame(volet,depart,pointe,y,avecTalon);var bout=Vers(depart,pointe,y);
    // The edge-free zone runs from the pin tip to CornerReach in from that side's edge.
    if(aDroite)volet.AddZoneWithoutEdge(bout.X-6,y-7,largeur-CornerReach,y+5,largeur,hauteur);else volet.AddZoneWithoutEdge(CornerReach,y-7,bout.X+6,y+5,largeur,hauteur);volets._lames.Add(new SegmentRecord(depart,pointe,y,aDroite,false,bout));
   }
  }
  private static void AjouterVerre(ShutterLayout volets,bool aDroite,float dessus,float dessous)
  {
   // Card elbows (Horizon false) on this side are always kept, while the horizon blade counts only
   // if its Y lies within 2 of the rail span. Without any card elbow there is no glow.
   var candidats=volets._lames.Where(lame=>lame.ADroite==aDroite&&(!lame.Horizon||(lame.Y>=dessus-2&&lame.Y<=dessous+2))).ToList();var visibles=candidats.Where(static lame=>!lame.Horizon).ToList();if(visibles.Count==0)return;
   // With elbow Ys 100 and 150 the glow spans 99.5 to 153. Spans under 20 are skipped.
   var ordres=candidats.Select(static lame=>lame.Y).OrderBy(static ordonnee=>ordonnee).ToList();float haut=ordres[0]-.5f,bas=ordres[^1]+3;if(bas-haut<20)return;
   // sommet is the tip reaching furthest toward the centre among the card elbows, and vise lies 72
   // further toward the centre.
   float sommet=aDroite?visibles.Min(static lame=>lame.Pointe):visibles.Max(static lame=>lame.Pointe),vise=aDroite?sommet-72:sommet+72,visible=aDroite?candidats.Min(static lame=>lame.Pointe):candidats.Max(static lame=>lame.Pointe);
   // The rectangle starts at the rail edge, 6 in from the frame side, and reaches whichever is
   // further inward: vise, or 6 past the innermost tip of any candidate.
   var rectangle=aDroite?new SKRect(Math.Min(visible-6,vise),haut,volets.Largeur-6,bas):new SKRect(6,haut,Math.Max(visible+6,vise),bas);
   // Each blade Y yields a notch 2 above it (-1) and 2 below it (+1). Notches within 2 of the
   // rectangle's top or bottom are left out.
   var encoches=new List<(float,int)>();foreach(float y in ordres){if(y-2>haut+2)encoches.Add((y-2,-1));if(y+2<bas-2)encoches.Add((y+2,1));}
   volets._verres.Add(new GlowStyle(rectangle,sommet,vise,encoches));
  }
  private static void AjouterLame(ShutterGeometry volet,float depart,float pointe,float y,bool avecTalon)
  {
   // Every blade is a trapezoid bar, an optional heel triangle at its start, and a diamond pin
   // past its tip.
   volet.AddOutlineSingleColumn(TrapezoidPoints(depart,pointe,y,4));
   if(avecTalon)volet.AddOutlineSingleColumn(TrianglePoints(depart,y,4,Math.Sign(pointe-depart),9));
   var bout=Vers(depart,pointe,y);
   volet.AddOutlineSingleColumn(DiamondPoints(bout.X,bout.Y,PinRadius));
  }
  /// <summary>
  /// Pin centre 9 past the tip along the blade's direction and 2 above it, so (6,100,200) gives
  /// (109,198).
  /// </summary>
  private static SKPoint Vers(float depart,float pointe,float y)=>new(pointe+Math.Sign(pointe-depart)*9,y-2);
  /// <summary>
  /// The top edge runs from depart to pointe and the bottom edge stops 22 short, slanting the tip.
  /// When pointe equals depart, sens is 0 and the slant vanishes.
  /// </summary>
  public static SKPoint[] TrapezoidPoints(float depart,float pointe,float y,float epaisseur){int sens=Math.Sign(pointe-depart);float demi=epaisseur/2;return new[]{new SKPoint(depart,y-demi),new SKPoint(pointe,y-demi),new SKPoint(pointe-sens*22,y+demi),new SKPoint(depart,y+demi)};}
  /// <summary>
  /// Right triangle with its corner at x: one leg runs taille along sens just above mid-thickness,
  /// the other runs taille downward.
  /// </summary>
  public static SKPoint[] TrianglePoints(float x,float y,float epaisseur,int sens,float taille){float milieu=y+epaisseur/2;return new[]{new SKPoint(x,milieu-.5f),new SKPoint(x+sens*taille,milieu-.5f),new SKPoint(x,milieu+taille)};}
  /// <summary>
  /// Points in order top, right, bottom, left, each rayon from (x,y).
  /// </summary>
  public static SKPoint[] DiamondPoints(float x,float y,float rayon)=>new[]{new SKPoint(x,y-rayon),new SKPoint(x+rayon,y),new SKPoint(x,y+rayon),new SKPoint(x-rayon,y)};
 }
