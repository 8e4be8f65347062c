using System;
using RennoNo.Curseurs;
using SkiaSharp;

namespace App.Effects;

/// <summary>
/// Les réglages du pointeur : les curseurs dorés du lanceur, ou ceux de Windows quand le poste
/// (contraste élevé, pointeur agrandi ou inversé) ou le joueur les imposent.
/// </summary>
public sealed record CursorSettings(RaisonDuPointeurDeWindows Raison)
{
    /// <summary>Les curseurs dorés sont permis.</summary>
    public bool Dore => Raison == RaisonDuPointeurDeWindows.None;

    /// <summary>Pourquoi les curseurs du poste sont imposés, pour le journal.</summary>
    public string RaisonLisible => Raison switch
    {
        RaisonDuPointeurDeWindows.ContrasteEleve => "contraste eleve",
        RaisonDuPointeurDeWindows.PointeurAgrandi => "pointeur agrandi",
        RaisonDuPointeurDeWindows.PointeurInverse => "pointeur inverse",
        RaisonDuPointeurDeWindows.ChoixDuJoueur => "choix du joueur",
        _ => "aucune",
    };

    /// <summary>Ces réglages, le choix du joueur en plus : sans l'or, ce sont les curseurs du poste.</summary>
    public CursorSettings AvecLeChoixDuJoueur(bool doreChoisi) => doreChoisi || !Dore ? this : this with { Raison = RaisonDuPointeurDeWindows.ChoixDuJoueur };

    /// <summary>Lit les réglages d'accessibilité du poste.</summary>
    public static CursorSettings LireLesReglagesDuPoste()
    {
        if (!OperatingSystem.IsWindows())
            return new CursorSettings(RaisonDuPointeurDeWindows.None);

        if (LireEntier(@"Control Panel\Accessibility\HighContrast", "Flags") is { } contraste && (contraste & 1) != 0)
            return new CursorSettings(RaisonDuPointeurDeWindows.ContrasteEleve);
        if (LireEntier(@"Software\Microsoft\Accessibility", "CursorColor") is { } couleur && couleur != 0)
            return new CursorSettings(RaisonDuPointeurDeWindows.PointeurInverse);
        if (LireEntier(@"Software\Microsoft\Accessibility", "CursorSize") is > 1)
            return new CursorSettings(RaisonDuPointeurDeWindows.PointeurAgrandi);
        return new CursorSettings(RaisonDuPointeurDeWindows.None);
    }

    /// <summary>La taille des curseurs que Windows donne à cette échelle, si le poste la fixe.</summary>
    public static int? LireLaTailleDuPoste(double echelle)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        return LireEntier(@"Control Panel\Cursors", "CursorBaseSize") is { } taille && taille > 0
            ? (int)Math.Round(taille * Math.Max(1, echelle))
            : null;
    }

    private static int? LireEntier(string cle, string valeur)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using Microsoft.Win32.RegistryKey? ouverte = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(cle);
            return ouverte?.GetValue(valeur) switch
            {
                int entier => entier,
                string texte when int.TryParse(texte, out int lu) => lu,
                _ => null,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>Le dessin des curseurs dorés, et de leurs images de reflet.</summary>
public static class CursorPainter
{
    /// <summary>Le nombre d'images d'un reflet.</summary>
    public const int ImagesDuReflet = 14;

    /// <summary>La taille d'un curseur à l'échelle 1.</summary>
    public const int TailleDeBase = 32;

    private static readonly SKColor OrClair = new(255, 236, 176);
    private static readonly SKColor Or = new(226, 172, 72);
    private static readonly SKColor OrSombre = new(120, 76, 22);
    private static readonly SKColor Contour = new(22, 12, 4);

    /// <summary>Les formes qui jouent le reflet : la flèche et la main.</summary>
    public static bool JoueLeReflet(FormeDuCurseur forme) => forme is FormeDuCurseur.Fleche or FormeDuCurseur.Main;

    /// <summary>La taille des curseurs en pixels : celle du poste, sinon la taille de base à l'échelle.</summary>
    public static int TailleEnPixels(double echelle, int? tailleDuPoste)
        => tailleDuPoste is > 0 ? tailleDuPoste.Value : Math.Max(TailleDeBase, (int)Math.Round(TailleDeBase * (echelle > 0 ? echelle : 1)));

    /// <summary>Dessine une forme à la taille donnée ; <paramref name="image"/> est l'image du reflet, -1 sans reflet.</summary>
    public static CursorImage Dessiner(FormeDuCurseur forme, int pixels, int image)
    {
        int cote = Math.Max(8, pixels);
        SKBitmap bitmap = new(new SKImageInfo(cote, cote, SKColorType.Bgra8888, SKAlphaType.Premul));
        using SKCanvas canvas = new(bitmap);
        canvas.Clear(SKColors.Transparent);
        float echelle = cote / 32f;
        canvas.Scale(echelle);

        using SKPath chemin = Forme(forme);
        SKRect bornes = chemin.Bounds;
        using (SKShader degrade = SKShader.CreateLinearGradient(new SKPoint(bornes.Left, bornes.Top), new SKPoint(bornes.Right, bornes.Bottom),
                   new[] { OrClair, Or, OrSombre }, new[] { 0f, 0.5f, 1f }, SKShaderTileMode.Clamp))
        using (SKPaint face = new() { Shader = degrade, IsAntialias = true, Style = SKPaintStyle.Fill })
        {
            canvas.DrawPath(chemin, face);
        }

        if (image >= 0)
        {
            // Le reflet : une bande claire qui balaie la forme en diagonale, image après image.
            float avance = (image + 0.5f) / ImagesDuReflet;
            float x = -16 + 64 * avance;
            canvas.Save();
            canvas.ClipPath(chemin, SKClipOperation.Intersect, true);
            using SKShader bande = SKShader.CreateLinearGradient(new SKPoint(x - 6, 0), new SKPoint(x + 6, 12),
                new[] { SKColors.Transparent, new SKColor(255, 252, 236, 220), SKColors.Transparent }, new[] { 0f, 0.5f, 1f }, SKShaderTileMode.Clamp);
            using SKPaint reflet = new() { Shader = bande, IsAntialias = true };
            canvas.DrawRect(new SKRect(0, 0, 32, 32), reflet);
            canvas.Restore();
        }

        using (SKPaint trait = new() { Color = Contour, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, StrokeJoin = SKStrokeJoin.Round })
        {
            canvas.DrawPath(chemin, trait);
        }

        canvas.Flush();
        return new CursorImage(bitmap, PointChaud(forme, echelle));
    }

    private static SKPointI PointChaud(FormeDuCurseur forme, float echelle) => forme switch
    {
        FormeDuCurseur.Main => new SKPointI((int)Math.Round(11 * echelle), (int)Math.Round(2 * echelle)),
        FormeDuCurseur.Texte => new SKPointI((int)Math.Round(16 * echelle), (int)Math.Round(16 * echelle)),
        FormeDuCurseur.Interdit => new SKPointI((int)Math.Round(16 * echelle), (int)Math.Round(16 * echelle)),
        _ => new SKPointI((int)Math.Round(2 * echelle), (int)Math.Round(2 * echelle)),
    };

    private static SKPath Forme(FormeDuCurseur forme)
    {
        SKPath p = new();
        switch (forme)
        {
            case FormeDuCurseur.Main:
                p.MoveTo(9, 4); p.QuadTo(11, 1, 13, 4); p.LineTo(13, 13); p.LineTo(15, 12); p.QuadTo(17, 10, 18, 13);
                p.LineTo(20, 13); p.QuadTo(22, 11, 23, 14); p.LineTo(25, 15); p.QuadTo(27, 14, 27, 17);
                p.LineTo(26, 24); p.QuadTo(25, 29, 20, 29); p.LineTo(14, 29); p.QuadTo(10, 28, 8, 24);
                p.LineTo(4, 17); p.QuadTo(4, 14, 7, 15); p.LineTo(9, 18); p.Close();
                break;
            case FormeDuCurseur.Texte:
                p.AddRect(new SKRect(15, 5, 17, 27));
                p.AddRect(new SKRect(11, 4, 21, 6));
                p.AddRect(new SKRect(11, 26, 21, 28));
                break;
            case FormeDuCurseur.Interdit:
                p.AddCircle(16, 16, 11);
                p.AddCircle(16, 16, 7, SKPathDirection.CounterClockwise);
                p.FillType = SKPathFillType.EvenOdd;
                p.MoveTo(9, 11); p.LineTo(11, 9); p.LineTo(23, 21); p.LineTo(21, 23); p.Close();
                break;
            default:
                p.MoveTo(2, 2); p.LineTo(2, 24); p.LineTo(8, 19); p.LineTo(12, 28); p.LineTo(16, 26);
                p.LineTo(12, 17); p.LineTo(20, 17); p.Close();
                break;
        }
        return p;
    }
}
