/*
 * Builds three control-template trees in code for the dashboard: a bordered presenter decorated
 * with four corner arcs, and two variants of a named background border around a named content
 * presenter. Each builder takes the template's service provider and reads the name scope from it
 * when present. It binds the border's look to the templated control through TemplateBinding and
 * shares the presenter and arc helpers below.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;
namespace RennoNo.Views.Rendara
{
    public partial class DashboardView : UserControl
    {
        private partial class DashboardBuilders
        {
            /// <summary>
            /// The border comes first in the panel, so the four arcs added after it draw over its
            /// corners.
            /// </summary>
            public static object BuildIconPanel(global::System.IServiceProvider d)
            {
                INameScope nameScope = GetNameScope(d);
                Panel panel = new Panel();

                Border border = new Border();
                AvaloniaObjectExtensions.Bind(border, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), null);
                AvaloniaObjectExtensions.Bind(border, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty), null);
                AvaloniaObjectExtensions.Bind(border, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty), null);
                AvaloniaObjectExtensions.Bind(border, Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), null);
                border.Child = CreateContentPresenter(nameScope);
                panel.Children.Add(border);

                // Each arc is parsed from its own path data. The two top arcs use radius 5 and
                // share endpoints in reverse order, the bottom ones use radius 3, and their
                // alignment pins each arc to one corner.
                panel.Children.Add(CreateArc(@"M12 13 A5 5 0 1 1 12 3", HorizontalAlignment.Left, VerticalAlignment.Top));
                panel.Children.Add(CreateArc(@"M12 3 A5 5 0 1 1 12 13", HorizontalAlignment.Right, VerticalAlignment.Top));
                panel.Children.Add(CreateArc(@"M4 12 A3 3 0 1 1 10 12", HorizontalAlignment.Left, VerticalAlignment.Bottom));
                panel.Children.Add(CreateArc(@"M14 12 A3 3 0 1 0 20 12", HorizontalAlignment.Right, VerticalAlignment.Bottom));
                return panel;
            }
            /// <summary>
            /// Unlike the bound variant below, the edge colour and the one-pixel thickness are
            /// fixed at template priority, so the control's BorderBrush and BorderThickness have no
            /// effect here; only background and padding follow the control.
            /// </summary>
            public static object BuildBorderPresenter(global::System.IServiceProvider d)
            {
                INameScope nameScope = GetNameScope(d);
                Border border = new Border();
                border.Name = @"PART_BackgroundBorder";
                nameScope?.Register(@"PART_BackgroundBorder", border);
                AvaloniaObjectExtensions.Bind(border, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), null);
                // 16777215 is 0x00FFFFFF, whose alpha byte is zero in Avalonia's ARGB packing, so
                // the edge takes one pixel of layout but paints nothing visible.
                border.SetValue(Border.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d), BindingPriority.Template);
                AvaloniaObjectExtensions.Bind(border, Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), null);
                border.Child = CreateContentPresenter(nameScope);
                return border;
            }
            /// <summary>
            /// Binds every border property to the templated control and also gives the presenter
            /// the control's foreground and content alignment, so a control's
            /// HorizontalContentAlignment places the content inside the border.
            /// </summary>
            public static object BuildBoundBorderPresenter(global::System.IServiceProvider d)
            {
                INameScope nameScope = GetNameScope(d);
                Border border = new Border();
                border.Name = @"PART_BackgroundBorder";
                nameScope?.Register(@"PART_BackgroundBorder", border);
                AvaloniaObjectExtensions.Bind(border, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), null);
                AvaloniaObjectExtensions.Bind(border, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty), null);
                AvaloniaObjectExtensions.Bind(border, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty), null);
                AvaloniaObjectExtensions.Bind(border, Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), null);

                ContentPresenter presenter = CreateContentPresenter(nameScope);
                AvaloniaObjectExtensions.Bind(presenter, ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), null);
                AvaloniaObjectExtensions.Bind(presenter, Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty), null);
                AvaloniaObjectExtensions.Bind(presenter, Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty), null);
                border.Child = presenter;
                return border;
            }
            /// <summary>
            /// Returns null when there is no provider or it offers no INameScope; callers then set
            /// names but register nothing.
            /// </summary>
            private static INameScope GetNameScope(global::System.IServiceProvider d)
            {
                return d?.GetService(typeof(INameScope)) as INameScope;
            }
            /// <summary>
            /// The presenter is named and registered so that a lookup by name in the template's
            /// scope finds it; its content and content template come from the templated control.
            /// </summary>
            private static ContentPresenter CreateContentPresenter(INameScope nameScope)
            {
                ContentPresenter presenter = new ContentPresenter();
                presenter.Name = @"PART_ContentPresenter";
                nameScope?.Register(@"PART_ContentPresenter", presenter);
                AvaloniaObjectExtensions.Bind(presenter, ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), null);
                AvaloniaObjectExtensions.Bind(presenter, ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty), null);
                return presenter;
            }
            private static Path CreateArc(string data, HorizontalAlignment horizontal, VerticalAlignment vertical)
            {
                Path path = new Path();
                // Stretch.None keeps the path at its own coordinates inside the 16 by 16 box
                // instead of scaling it.
                path.SetValue(Path.DataProperty, Geometry.Parse(data), BindingPriority.Template);
                path.SetValue(Layoutable.WidthProperty, 16d, BindingPriority.Template);
                path.SetValue(Layoutable.HeightProperty, 16d, BindingPriority.Template);
                path.SetValue(Shape.StretchProperty, Stretch.None, BindingPriority.Template);
                path.SetValue(Layoutable.HorizontalAlignmentProperty, horizontal, BindingPriority.Template);
                path.SetValue(Layoutable.VerticalAlignmentProperty, vertical, BindingPriority.Template);
                // The stroke follows the Primary resource through an observable, so a change to
                // that resource recolours the arc.
                path.Bind(Shape.StrokeProperty, path.GetResourceObservable(@"Primary"), BindingPriority.Template);
                path.SetValue(Shape.StrokeThicknessProperty, 2d, BindingPriority.Template);
                path.SetValue(Visual.OpacityProperty, 0.85, BindingPriority.Template);
                // The arcs are not hit-test visible, so pointer input passes through them to what
                // lies underneath.
                path.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
                return path;
            }
        }
    }
}
