using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
using RennoNo.Effets;
using SkiaSharp;
namespace App.Effects;
 public sealed class ShutterLayout
 {
  public const float InsetSmall=6,ShoulderDrop=58,ArmHeight=37.8f,RailLength=212,TopBand=48,BottomBand=38,HandleOffset=148,Margin=4,TickOffset=9,PinRadius=3.2f,ShortTick=9,CornerReach=24,LowerInset=34.5f;
  private readonly float _largeur,_hauteur,_centre,_horizon;
  private int _signatureDesCartes,_signatureDesLignes;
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
  public bool Vide=>Largeur<=0||Hauteur<=0;
  public ShutterGeometry GetShutter(SensDuVolet d)=>_volets[(int)d];

  public static ShutterLayout Create(double d,double e,TileLayout f,IReadOnlyList<CardEdgeBounds>? g=null,IReadOnlyList<CardEdgeSpan>? h=null)
  {
   if(!double.IsFinite(d)||!double.IsFinite(e)||d<=0||e<=0)return new ShutterLayout(0,0,0,0);
   float i=(float)d,j=(float)e,k=f.Vide?i/2:(float)f.CentreX,l=f.Vide?j*.22f:(float)f.BarreY;ShutterLayout m=new ShutterLayout(i,j,k,l);
   bool n=g!=null&&g.Any(v=>v.Cote==CoteDUneCarte.Gauche),o=g!=null&&g.Any(v=>v.Cote==CoteDUneCarte.Droite);
   ShutterGeometry p=m.GetShutter(SensDuVolet.Gauche);p.AddOutlineWithEdge(new[]{new SKPoint(-10,-10),new SKPoint(6,6),new SKPoint(6,j-42),new SKPoint(-10,j-ShoulderDrop)});
   foreach(float y in new[]{.316f*j,.826f*j})p.AddJoint(new SKPoint(-2,y),new SKPoint(6,y+8));p.AddZone(0,0,CornerReach,j,i,j);
   if(n){AjouterLame(p,6,k-HandleOffset,l,true);p.AddZoneWithoutEdge(CornerReach,l-7,k-HandleOffset+14,l+5,i,j);}
   ShutterGeometry q=m.GetShutter(SensDuVolet.Droite);q.AddOutlineWithEdge(new[]{new SKPoint(i-6,6),new SKPoint(i+10,-10),new SKPoint(i+10,j-BottomBand),new SKPoint(i-6,j-42)});
   foreach(float y in new[]{.745f*j,.826f*j})q.AddJoint(new SKPoint(i-6,y+8),new SKPoint(i+2,y));q.AddZone(i-CornerReach,0,i,j,i,j);
   if(o){AjouterLame(q,i-12,k+HandleOffset,l,true);q.AddZoneWithoutEdge(k+HandleOffset-14,l-7,i-CornerReach,l+5,i,j);}
   ShutterGeometry r=m.GetShutter(SensDuVolet.Haut);r.AddOutlineWithEdge(new[]{new SKPoint(-10,-10),new SKPoint(i+10,-10),new SKPoint(i-6,6),new SKPoint(6,6)});
   r.AddOutlineWithEdge(new[]{new SKPoint(k-18,5.5f),new SKPoint(k+18,5.5f),new SKPoint(k+4,12.5f),new SKPoint(k,15),new SKPoint(k-4,12.5f)});
   r.AddOutlineWithEdge(new[]{new SKPoint(6,6),new SKPoint(44,6),new SKPoint(6,44)});
   r.AddOutlineWithEdge(new[]{new SKPoint(i-6-RailLength,6),new SKPoint(i-6,6),new SKPoint(i-6,TopBand),new SKPoint(i-176,TopBand)});
   r.AddFace(new[]{new SKPoint(i-211.6f,6),new SKPoint(i-6,6),new SKPoint(i-6,43.6f),new SKPoint(i-171.6f,43.6f)});
   r.AddFillet(new SKPoint(i-167,39.5f),new SKPoint(i-12,39.5f),.3f);
   r.AddOutlineWithEdge(DiamondPoints(25,4,2.6f));r.AddOutlineWithEdge(DiamondPoints(i-25,4,2.6f));
   r.AddJoint(new SKPoint(.3125f*i,-2),new SKPoint(.3125f*i+8,6));r.AddJoint(new SKPoint(.6875f*i,6),new SKPoint(.6875f*i+8,-2));
   r.AddZone(0,0,i,50,i,j);
   ShutterGeometry s=m.GetShutter(SensDuVolet.Bas);s.AddOutlineWithEdge(new[]{new SKPoint(-10,j-ShoulderDrop),new SKPoint(12,j-36),new SKPoint(i-12,j-36),new SKPoint(i+10,j-ShoulderDrop),new SKPoint(i+10,j+10),new SKPoint(-10,j+10)});
   s.AddFace(new[]{new SKPoint(6,j-ArmHeight),new SKPoint(10.8f,j-33),new SKPoint(i-10.8f,j-33),new SKPoint(i-6,j-ArmHeight),new SKPoint(i-6,j-6),new SKPoint(6,j-6)});
   s.AddFillet(new SKPoint(18,j-28.5f),new SKPoint(i-18,j-28.5f),.22f);s.AddGraveDiamond(DiamondPoints(18,j-28.5f,2.4f));s.AddGraveDiamond(DiamondPoints(i-18,j-28.5f,2.4f));
   s.AddZone(0,j-ShoulderDrop-2,i,j,i,j);
   m._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(3,3),new SKPoint(k,3)}),true));
   m._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(i-3,3),new SKPoint(k,3)}),true));
   m._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(3,j-46),new SKPoint(14,j-LowerInset),new SKPoint(k,j-LowerInset)}),false));
   m._eclats.Add(new PointPath(new ReadOnlyWrapper<SKPoint>(new[]{new SKPoint(i-3,j-46),new SKPoint(i-14,j-LowerInset),new SKPoint(k,j-LowerInset)}),false));
   if(o)m._lames.Add(new SegmentRecord(i-12,k+HandleOffset,l,true,true,Vers(i-12,k+HandleOffset,l)));
   if(n)m._lames.Add(new SegmentRecord(6,k-HandleOffset,l,false,true,Vers(6,k-HandleOffset,l)));
   if(g!=null&&g.Count>0)
   {
    var t=new HashCode();foreach(var u in g){t.Add(u.Cote);t.Add(MathF.Round(u.Bornes.Left,1));t.Add(MathF.Round(u.Bornes.Top,1));t.Add(MathF.Round(u.Bornes.Right,1));t.Add(MathF.Round(u.Bornes.Bottom,1));}m.SignatureDesCartes=t.ToHashCode();
    AjouterCartes(m,q,g.Where(v=>v.Cote==CoteDUneCarte.Droite).OrderBy(v=>v.Bornes.Top).ToArray(),true);
    AjouterCartes(m,p,g.Where(v=>v.Cote==CoteDUneCarte.Gauche).OrderBy(v=>v.Bornes.Top).ToArray(),false);
   }
   if(h!=null&&h.Count>0)AjouterVoiles(m,h);
   return m;
  }
  private static void AjouterVoiles(ShutterLayout d,IReadOnlyList<CardEdgeSpan> e)
  {
   var t=new HashCode();foreach(var u in e){t.Add(u.Cote);t.Add(MathF.Round(u.Bornes.Left*2));t.Add(MathF.Round(u.Bornes.Top*2));t.Add(MathF.Round(u.Bornes.Right*2));t.Add(MathF.Round(u.Bornes.Bottom*2));}d.SignatureDesLignes=t.ToHashCode();
   var limite=new SKRect(0,0,d.Largeur,d.Hauteur);
   foreach(var cote in new[]{CoteDUneCarte.Gauche,CoteDUneCarte.Droite})
   {
    List<SKRect> groupes=new();
    foreach(var ligne in e.Where(v=>v.Cote==cote))
    {
     var brume=SKRect.Inflate(ligne.Bornes,8,5);brume=SKRect.Intersect(brume,limite);
     if(brume.Width>0&&brume.Height>0)groupes.Add(brume);
    }
    if(groupes.Count==0)continue;
    float mesure=9;
    var g=SKRect.Intersect(SKRect.Inflate(groupes.Aggregate(SKRect.Union),mesure,mesure),limite);
    d._voiles.Add(new CardShapes(cote,g,groupes));
   }
  }
  private static void AjouterCartes(ShutterLayout d,ShutterGeometry e,CardEdgeBounds[] f,bool g)
  {
   if(f.Length==0)return;
   float h=d.Largeur,i=d.Hauteur,j=g?h-12:12;var k=new List<float>{d.Horizon};
   float haut=f[0].Bornes.Top-10,bas=f[^1].Bornes.Bottom+8;
   var l=f[0].Bornes;
   if(l.Top<d.Horizon)
   {
    float n=l.Top-8.5f;AjouterCoude(n,g?h-160:j,g?l.Left-18:l.Right+10,!g);haut=g?TopBand:n-4.5f;
   }
   else haut=Math.Min(haut,d.Horizon);
   foreach(var o in f)AjouterCoude(o.Bornes.Bottom+2,j,g?o.Bornes.Left-18:o.Bornes.Right+10,true);
   haut=Math.Max(haut,g?TopBand:InsetSmall);bas=Math.Min(bas,i-ShoulderDrop);
   if(bas-haut>12)e.AddOutlineSingleColumn(g?new[]{new SKPoint(h-12,haut+6),new SKPoint(h-6,haut),new SKPoint(h-6,bas),new SKPoint(h-12,bas-6)}:new[]{new SKPoint(6,haut),new SKPoint(12,haut+6),new SKPoint(12,bas-6),new SKPoint(6,bas)});
   AjouterVerre(d,g,haut,bas);

   void AjouterCoude(float y,float depart,float pointe,bool avecTalon)
   {
    if(k.Any(a=>Math.Abs(a-y)<12)||y<=0||y>=i-ShoulderDrop)return;k.Add(y);AjouterLame(e,depart,pointe,y,avecTalon);var p=Vers(depart,pointe,y);
    if(g)e.AddZoneWithoutEdge(p.X-6,y-7,h-CornerReach,y+5,h,i);else e.AddZoneWithoutEdge(CornerReach,y-7,p.X+6,y+5,h,i);d._lames.Add(new SegmentRecord(depart,pointe,y,g,false,p));
   }
  }
  private static void AjouterVerre(ShutterLayout d,bool e,float f,float g)
  {
   var candidats=d._lames.Where(h=>h.ADroite==e&&(!h.Horizon||(h.Y>=f-2&&h.Y<=g+2))).ToList();var visibles=candidats.Where(static d=>!d.Horizon).ToList();if(visibles.Count==0)return;
   var ordres=candidats.Select(static d=>d.Y).OrderBy(static d=>d).ToList();float haut=ordres[0]-.5f,bas=ordres[^1]+3;if(bas-haut<20)return;
   float sommet=e?visibles.Min(static d=>d.Pointe):visibles.Max(static d=>d.Pointe),vise=e?sommet-72:sommet+72,visible=e?candidats.Min(static d=>d.Pointe):candidats.Max(static d=>d.Pointe);
   var rectangle=e?new SKRect(Math.Min(visible-6,vise),haut,d.Largeur-6,bas):new SKRect(6,haut,Math.Max(visible+6,vise),bas);
   var encoches=new List<(float,int)>();foreach(float y in ordres){if(y-2>haut+2)encoches.Add((y-2,-1));if(y+2<bas-2)encoches.Add((y+2,1));}
   d._verres.Add(new GlowStyle(rectangle,sommet,vise,encoches));
  }
  private static void AjouterLame(ShutterGeometry d,float e,float f,float g,bool h)
  {
   d.AddOutlineSingleColumn(TrapezoidPoints(e,f,g,4));
   if(h)d.AddOutlineSingleColumn(TrianglePoints(e,g,4,Math.Sign(f-e),9));
   var p=Vers(e,f,g);
   d.AddOutlineSingleColumn(DiamondPoints(p.X,p.Y,PinRadius));
  }
  private static SKPoint Vers(float d,float e,float f)=>new(e+Math.Sign(e-d)*9,f-2);
  public static SKPoint[] TrapezoidPoints(float d,float e,float f,float g){int s=Math.Sign(e-d);float h=g/2;return new[]{new SKPoint(d,f-h),new SKPoint(e,f-h),new SKPoint(e-s*22,f+h),new SKPoint(d,f+h)};}
  public static SKPoint[] TrianglePoints(float d,float e,float f,int g,float h){float m=e+f/2;return new[]{new SKPoint(d,m-.5f),new SKPoint(d+g*h,m-.5f),new SKPoint(d,m+h)};}
  public static SKPoint[] DiamondPoints(float d,float e,float f)=>new[]{new SKPoint(d,e-f),new SKPoint(d+f,e),new SKPoint(d,e+f),new SKPoint(d-f,e)};
 }
