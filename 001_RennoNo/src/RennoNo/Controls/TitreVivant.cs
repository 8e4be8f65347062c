using System;
using System.Globalization;
using App.Effects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Skia;
using RennoNo.Effets;
using SkiaSharp;

namespace RennoNo.Controls;

/// <summary>
/// Le titre vivant du cockpit : le sous-titre de la marque et sa pastille, placés par
/// <see cref="TitleLayout"/> et animés par <see cref="TitleAnimator"/> (apparition, halo, reflets,
/// suivi du pointeur) aux battements de l'horloge.
/// </summary>
public sealed class TitreVivant : Control, IEffetVivant
{
    /// <summary>La hauteur du titre, en part de sa largeur.</summary>
    public const double LongueurDesLiaisons = 0.22;

    public static readonly StyledProperty<string?> SousTitreProperty =
        AvaloniaProperty.Register<TitreVivant, string?>(nameof(SousTitre));

    public static readonly StyledProperty<string?> PastilleProperty =
        AvaloniaProperty.Register<TitreVivant, string?>(nameof(Pastille));

    public static readonly StyledProperty<Rect> BandeDeLaPastilleProperty =
        AvaloniaProperty.Register<TitreVivant, Rect>(nameof(BandeDeLaPastille));

    private static readonly Color Or = Color.FromRgb(0xE2, 0xAC, 0x48);

    private readonly TitleAnimator _animateur = new();
    private TitleEffects _effets = TitleEffects.Finale;
    private readonly LienALHorloge _lien;
    private LumiereDuCockpit? _lumiere;
    private int _images;

    static TitreVivant()
    {
        IsHitTestVisibleProperty.OverrideDefaultValue<TitreVivant>(false);
        AffectsRender<TitreVivant>(SousTitreProperty, PastilleProperty);
        AffectsArrange<TitreVivant>(PastilleProperty);
    }

    public TitreVivant() => _lien = new(this, this, horloge => _animateur.Anime = !horloge.MouvementReduit);

    public string? SousTitre { get => GetValue(SousTitreProperty); set => SetValue(SousTitreProperty, value); }

    public string? Pastille { get => GetValue(PastilleProperty); set => SetValue(PastilleProperty, value); }

    /// <summary>La place de la pastille, dans les coordonnées de la fenêtre.</summary>
    public Rect BandeDeLaPastille { get => GetValue(BandeDeLaPastilleProperty); private set => SetValue(BandeDeLaPastilleProperty, value); }

    /// <summary>Les feux du cockpit : allumés, ils éclairent le titre.</summary>
    public LumiereDuCockpit? Lumiere
    {
        get => _lumiere;
        set
        {
            _lumiere = value;
            _animateur.Lumiere = value is { Eteint: false };
        }
    }

    /// <summary>Les effets de l'image courante.</summary>
    public TitleEffects Effets => _effets;

    /// <summary>La géométrie du titre pour une fenêtre de cette taille.</summary>
    public static TitleLayout Disposition(Size fenetre)
        => TitleLayout.Create(Fini(fenetre.Width), Fini(fenetre.Height), LongueurDesLiaisons, 0);

    /// <summary>Le titre posé dans une fenêtre de cette taille : sa géométrie, son sous-titre mesuré, la place
    /// de sa pastille, son cadre (la bande du haut) et la bande de la pastille avec ses losanges et ses filets.</summary>
    public TitleLine Ligne(Size fenetre)
    {
        TitleLayout disposition = Disposition(fenetre);
        double hauteur = disposition.TitreLargeur <= 0 ? 0 : disposition.Bottom + TitleLayout.BottomPadding;
        float corps = (float)disposition.CorpsPastille;
        BadgeLayout pastille = BadgeLayout.FromTitle(disposition, string.IsNullOrEmpty(Pastille) ? 0 : (float)Texte(Pastille, corps).Width + corps, 1);
        float x = (float)(disposition.TitreX + disposition.TitreLargeur / 2), y = (float)disposition.BasDeLaPastille - corps;
        return new TitleLine(disposition, new TextMetrics(string.IsNullOrEmpty(SousTitre) ? 0 : (float)Texte(SousTitre, disposition.CorpsSousTitre).Width),
            SousTitre ?? "", Pastille ?? "", new SKRect(x - pastille.DemiLargeur, y, x + pastille.DemiLargeur, y + corps + 4),
            0, 0, Fini(fenetre.Width), Math.Min(Fini(fenetre.Height), hauteur),
            new SKRect(x - pastille.DemiEtendue, y, x + pastille.DemiEtendue, y + corps + 4));
    }

    /// <summary>Le cadre que le titre prend dans une fenêtre de cette taille : la bande du haut.</summary>
    public Rect Cadre(Size fenetre)
    {
        TitleLine ligne = Ligne(fenetre);
        return new Rect(ligne.CadreX, ligne.CadreY, ligne.CadreLargeur, ligne.CadreHauteur);
    }

    /// <summary>Le titre suit le pointeur de la fenêtre ; <c>null</c> quand il l'a quittée.</summary>
    public void SuivreLePointeur(Point? pointeur, Size fenetre)
    {
        _animateur.Pointeur = pointeur is { } p && fenetre.Width > 0 ? Math.Clamp(p.X / fenetre.Width, 0, 1) : null;
        _lien.Horloge?.RequestRedraw();
    }

    /// <summary>Un bilan court pour le journal.</summary>
    public string Bilan() => $"titre {_images} images";

    public int ImagesParSeconde(double maintenant)
    {
        _animateur.Logiciel = RenderContext.RenduLogiciel;
        _animateur.Regime = RenderContext.Regime;
        _animateur.Lumiere = _lumiere is { Eteint: false };
        return _animateur.RefreshRate(maintenant);
    }

    public double ProchaineImage(double maintenant) => _animateur.NextWake(maintenant);

    public void Battre(double maintenant)
    {
        _images++;
        _effets = _animateur.Evaluate(maintenant);
        InvalidateVisual();
    }

    public void Figer()
    {
        _effets = TitleEffects.Finale;
        InvalidateVisual();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Size fenetre = Parent is Visual parent ? parent.Bounds.Size : finalSize;
        BandeDeLaPastille = Ligne(fenetre.Width > 0 ? fenetre : finalSize).PlaceDeLaPastille.ToAvaloniaRect();
        return finalSize;
    }

    public override void Render(DrawingContext context)
    {
        TitleLine ligne = Ligne(Bounds.Size.Width > 0 ? new Size(Bounds.Width, Parent is Visual p ? p.Bounds.Height : Bounds.Height) : Bounds.Size);
        if (ligne.Vide)
            return;
        TitleLayout disposition = ligne.Disposition;

        double apparition = Math.Clamp(_effets.Apparition, 0, 1);
        if (!string.IsNullOrEmpty(SousTitre))
        {
            FormattedText texte = Texte(SousTitre, disposition.CorpsSousTitre);
            Point ou = new((Bounds.Width - ligne.Ligne.Largeur) / 2, disposition.SousTitreCentreY - texte.Height / 2);
            using (context.PushOpacity(apparition * Math.Clamp(_effets.Halo, 0, 1)))
            {
                FormattedText halo = Texte(SousTitre, disposition.CorpsSousTitre, Color.FromArgb(120, 255, 170, 70));
                context.DrawText(halo, ou + new Point(0, 1));
            }
            using (context.PushOpacity(apparition))
                context.DrawText(texte, ou);
        }

        if (!string.IsNullOrEmpty(Pastille))
        {
            Rect bande = BandeDeLaPastille;
            using (context.PushOpacity(apparition))
            {
                context.DrawRectangle(null, new Pen(new SolidColorBrush(Or), 1), bande, 3, 3);
                FormattedText texte = Texte(Pastille, disposition.CorpsPastille);
                context.DrawText(texte, new Point(bande.X + (bande.Width - texte.Width) / 2, bande.Y + (bande.Height - texte.Height) / 2));
            }
            Ornements(context, ligne, apparition);
        }
    }

    /// <summary>De part et d'autre de la pastille, un losange puis un filet (<see cref="BadgeLayout"/>), selon
    /// les forces <see cref="TitleEffects.Losanges"/> et <see cref="TitleEffects.Filets"/> de l'image.</summary>
    private void Ornements(DrawingContext context, TitleLine ligne, double apparition)
    {
        BadgeLayout pastille = BadgeLayout.FromTitle(ligne.Disposition, ligne.PlaceDeLaPastille.Width, 1);
        SKPoint centre = new(ligne.PlaceDeLaPastille.MidX, ligne.PlaceDeLaPastille.MidY);
        foreach (int sens in new[] { -1, 1 })
        {
            float losange = centre.X + sens * pastille.CentreDuLosange, d = pastille.DemiLosange;
            using (context.PushOpacity(apparition * Math.Clamp(_effets.Losanges, 0, 1)))
                context.DrawGeometry(new SolidColorBrush(Or), null, new PolylineGeometry(new Point[] { new(losange - d, centre.Y),
                    new(losange, centre.Y - d), new(losange + d, centre.Y), new(losange, centre.Y + d) }, true));
            using (context.PushOpacity(apparition * Math.Clamp(_effets.Filets, 0, 1)))
                context.DrawLine(new Pen(new SolidColorBrush(Or), 1), new Point(centre.X + sens * pastille.DebutDuFilet, centre.Y),
                    new Point(centre.X + sens * (pastille.DebutDuFilet + pastille.Filet), centre.Y));
        }
    }

    private static FormattedText Texte(string texte, double corps, Color? couleur = null)
        => new(texte, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Typeface.Default, Math.Max(1, corps),
            new SolidColorBrush(couleur ?? Or));

    private static double Fini(double valeur) => double.IsFinite(valeur) ? valeur : 0;
}
