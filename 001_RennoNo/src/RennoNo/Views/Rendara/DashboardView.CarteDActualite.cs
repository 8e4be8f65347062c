/*
 * Builds a news card and two template borders in code. The card binds by path to its DataContext's
 * DateLue, Titre and Ligne, stacking the date, the title and a summary capped at two lines over a
 * background rectangle. The two borders each wrap a named content presenter: one follows the
 * control's background and padding, the other is fixed and has only a bottom edge.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using RennoNo.Controls;
using StringTable = global::Resources.StringTable;

namespace RennoNo.Views.Rendara;

public partial class DashboardView : UserControl
{
    private partial class DashboardBuilders
    {
        /// <summary>Carte d'actualité : date de lecture, titre et résumé borné à deux lignes.</summary>
        public static object BuildDashboardLayout(IServiceProvider serviceProvider)
        {
            var racine = new ContentControl
            {
                Margin = new Thickness(0, 0, 14, 0)
            };
            racine.Classes.Add(StringTable.StringAt438());
            racine.Classes.Add(StringTable.StringAt439());

            // The outer grid has one cell, so the rectangle added first sits behind the content
            // grid added after it.
            var grille = new Grid();
            racine.Content = grille;

            var fond = new Rectangle();
            fond.Classes.Add(StringTable.StringAt478());
            grille.Children.Add(fond);

            // The date and title take their natural height; the star row gives the summary
            // whatever height is left.
            var contenu = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            grille.Children.Add(contenu);

            var date = new TextBlock();
            Grid.SetRow(date, 0);
            date.Classes.Add(StringTable.StringAt475());
            date.Bind(TextBlock.TextProperty, new Binding("DateLue"));
            contenu.Children.Add(date);

            var titre = new TextBlock();
            Grid.SetRow(titre, 1);
            titre.Classes.Add(StringTable.StringAt476());
            titre.Bind(TextBlock.TextProperty, new Binding("Titre"));
            // The tooltip repeats the full title, so it can be read on hover even if styling cuts
            // the shown text short.
            titre.Bind(ToolTip.TipProperty, new Binding("Titre"));
            contenu.Children.Add(titre);

            var ligne = new TexteBorne();
            Grid.SetRow(ligne, 2);
            ligne.Classes.Add(StringTable.StringAt477());
            ligne.Bind(TextBlock.TextProperty, new Binding("Ligne"));
            ligne.Bind(ToolTip.TipProperty, new Binding("Ligne"));
            // TexteBorne is limited to two lines here, and its tooltip holds the whole summary;
            // top alignment keeps it under the title when the star row is taller.
            ligne.LignesAuPlus = 2;
            ligne.VerticalAlignment = VerticalAlignment.Top;
            contenu.Children.Add(ligne);

            return racine;
        }

        /// <summary>Cadre de gabarit : fond et marge repris du contrôle, liseré d'un pixel.</summary>
        public static object BuildTemplatedBorder(IServiceProvider serviceProvider)
        {
            var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

            // The border is named from the string table and registered in the scope when one is
            // given, so it can be found under that name.
            var bordure = new Border { Name = StringTable.StringAt452() };
            nameScope?.Register(StringTable.StringAt452(), bordure);
            bordure.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            // The edge colour and one-pixel thickness are fixed at template priority, while
            // background and padding follow the templated control.
            bordure.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            bordure.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1), BindingPriority.Template);
            bordure.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var presentateur = new ContentPresenter { Name = StringTable.ContentPresenterName() };
            bordure.Child = presentateur;
            nameScope?.Register(StringTable.ContentPresenterName(), presentateur);
            presentateur.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presentateur.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // The presenter stretches vertically, so the content fills the border's height rather
            // than taking only its own.
            presentateur.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);

            return bordure;
        }

        /// <summary>Cadre de gabarit avec un simple trait en bas.</summary>
        public static object BuildFooterBorder(IServiceProvider serviceProvider)
        {
            var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

            var bordure = new Border { Name = StringTable.StringAt452() };
            nameScope?.Register(StringTable.StringAt452(), bordure);
            // Both background and edge colour are fixed, so the control's Background has no effect
            // here. The thickness leaves only one pixel at the bottom, and padding is not bound,
            // so the control's Padding is ignored.
            bordure.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            bordure.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            bordure.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1), BindingPriority.Template);

            var presentateur = new ContentPresenter { Name = StringTable.ContentPresenterName() };
            bordure.Child = presentateur;
            nameScope?.Register(StringTable.ContentPresenterName(), presentateur);
            presentateur.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presentateur.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

            return bordure;
        }
    }
}
