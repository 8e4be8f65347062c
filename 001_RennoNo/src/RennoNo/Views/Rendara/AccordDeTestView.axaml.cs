/*
 * Marks the view as low when the console's height, minus every other grid row and the scroller's
 * margins, leaves less than the minimum for the scrolling row. Size changes of the console,
 * scroller or grid each rerun the check.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace RennoNo.Views.Rendara;

public partial class AccordDeTestView : UserControl
{
    public const double LectureMinimale = 2 * 48;
    
    public AccordDeTestView()
    {
        InitializeComponent();
        
        this.LaConsole.SizeChanged += (_, _) => this.Ajuster();
        this.Defilement.SizeChanged += (_, _) => this.Ajuster();
        this.Contenu.SizeChanged += (_, _) => this.Ajuster();
    }

    /// <summary>
    /// Example: a console of 300 with 250 fixed leaves 50, under 96, so the result is true.
    /// </summary>
    public static bool EstBasse(double hauteurDeLaConsole, double hauteurFixe)
    {
        return (hauteurDeLaConsole - hauteurFixe) < LectureMinimale;
    }

    private void Ajuster()
    {
        var lignes = this.Contenu.RowDefinitions.Count;
        var index = Grid.GetRow(this.Defilement);
        var margin = this.Defilement.Margin;
        var hauteurFixe = margin.Top + margin.Bottom;

        for (var rangee = 0; rangee < lignes; rangee++)
        {
            if (rangee == index) continue;
            hauteurFixe += this.Contenu.RowDefinitions[rangee].ActualHeight;
        }

        var estBasse = EstBasse(this.LaConsole.Bounds.Height, hauteurFixe);
        this.LaConsole.Classes.Set("Basse", estBasse);
        // NaN lets the grid size to its content when low; otherwise its height is pinned to the
        // console's.
        this.Contenu.Height = estBasse ? double.NaN : this.LaConsole.Bounds.Height;
    }
}
