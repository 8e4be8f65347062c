/*
 * Supplies resources and template parts for the login view: four two-stop linear gradient brushes,
 * an icon geometry parsed from path data, a framed content template with corner marks, and a named
 * horizontal StackPanel. Every brush factory goes through CreateGradientBrush, which always starts
 * at the top-left corner. An end point of (0,1) therefore gives a top-to-bottom gradient, and
 * (1,0) a left-to-right one. CreateLoginContent places a bordered background, eight short bars and
 * a content presenter in a single Panel. The bars form L-shaped marks at the four corners. The
 * presenter's margin follows the templated control's Padding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using StringTable = Resources.StringTable;

namespace RennoNo.Views.Rendara
{
    public partial class LoginView : UserControl
    {
        private static partial class LoginViewClosure
        {
            public static object CreateAccentGradientBrush(IServiceProvider serviceProvider)
            {
                // Colors are packed ARGB values as read by Color.FromUInt32. The end point (0,1)
                // is the bottom-left corner, so this gradient runs vertically.
                return CreateGradientBrush(new RelativePoint(0, 1, RelativeUnit.Relative), 0xCC14120F, 0xDB080807);
            }

            public static object CreateSurfaceGradientBrush(IServiceProvider serviceProvider)
            {
                return CreateGradientBrush(new RelativePoint(0, 1, RelativeUnit.Relative), 0x4DF0C463, 0x14F0C463);
            }

            public static object CreateBorderGradientBrush(IServiceProvider serviceProvider)
            {
                return CreateGradientBrush(new RelativePoint(0, 1, RelativeUnit.Relative), 0x73F0C463, 0x26F0C463);
            }

            public static object CreateHorizontalGradientBrush(IServiceProvider serviceProvider)
            {
                // The end point (1,0) is the top-right corner, so this is the only brush here that
                // runs horizontally.
                return CreateGradientBrush(new RelativePoint(1, 0, RelativeUnit.Relative), 0x00F0C463, 0xCCF0C463);
            }

            public static object CreateIconGeometry(IServiceProvider serviceProvider)
            {
                // Each call parses the path data again and returns a new geometry.
                return StreamGeometry.Parse(StringTable.IconPathData());
            }

            public static object CreateLoginContent(IServiceProvider serviceProvider)
            {
                var panel = new Panel();

                var border = new Border();
                panel.Children.Add(border);
                // DynamicResourceExtension resolves the key at runtime and re-applies the value
                // when the resource changes.
                border.Bind(Border.BackgroundProperty, new DynamicResourceExtension(StringTable.StringAt633()));
                border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(StringTable.CachedString256()));
                border.SetValue(Border.BorderThicknessProperty, new Thickness(1), BindingPriority.Template);

                // Each corner gets a 16x2 horizontal bar and a 2x16 vertical bar with the same
                // alignment. Together they draw an L with arms 16 units long and 2 thick. For
                // example, the first two calls make the top-left mark.
                AddCornerBar(panel, 16, 2, HorizontalAlignment.Left, VerticalAlignment.Top);
                AddCornerBar(panel, 2, 16, HorizontalAlignment.Left, VerticalAlignment.Top);
                AddCornerBar(panel, 16, 2, HorizontalAlignment.Right, VerticalAlignment.Top);
                AddCornerBar(panel, 2, 16, HorizontalAlignment.Right, VerticalAlignment.Top);
                AddCornerBar(panel, 16, 2, HorizontalAlignment.Left, VerticalAlignment.Bottom);
                AddCornerBar(panel, 2, 16, HorizontalAlignment.Left, VerticalAlignment.Bottom);
                AddCornerBar(panel, 16, 2, HorizontalAlignment.Right, VerticalAlignment.Bottom);
                AddCornerBar(panel, 2, 16, HorizontalAlignment.Right, VerticalAlignment.Bottom);

                // Added last, so the Panel draws it above the frame and the corner bars.
                var presenter = new ContentPresenter();
                panel.Children.Add(presenter);
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                // The control's Padding becomes the presenter's Margin and insets only the
                // content. The corner bars have no margin and stay on the edges.
                presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                return panel;
            }

            public static object CreateStatusStackPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.Name = StringTable.StatusPanelName();
                // Registration is skipped when there is no provider or no name scope; the Name is
                // still set.
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;
                nameScope?.Register(StringTable.StatusPanelName(), panel);
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                // Puts 10 units between neighbouring children in the row.
                panel.SetValue(StackPanel.SpacingProperty, 10.0, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Relative units scale the points to the painted element's bounds, so the start and
            /// end run corner to corner whatever its size. Offsets 0 and 1 pin the two colors to
            /// those ends.
            /// </summary>
            private static LinearGradientBrush CreateGradientBrush(RelativePoint endPoint, uint startColor, uint endColor)
            {
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = endPoint
                };
                brush.GradientStops.Add(new GradientStop { Offset = 0, Color = Color.FromUInt32(startColor) });
                brush.GradientStops.Add(new GradientStop { Offset = 1, Color = Color.FromUInt32(endColor) });
                return brush;
            }

            /// <summary>
            /// Adds the bar to the panel, then sets its size and alignment at template priority.
            /// The fill uses the same resource key as the frame border brush in
            /// BuildBorderedContent.
            /// </summary>
            private static void AddCornerBar(Panel panel, double width, double height, HorizontalAlignment horizontal, VerticalAlignment vertical)
            {
                var bar = new Rectangle();
                panel.Children.Add(bar);
                bar.SetValue(Layoutable.WidthProperty, width, BindingPriority.Template);
                bar.SetValue(Layoutable.HeightProperty, height, BindingPriority.Template);
                bar.SetValue(Layoutable.HorizontalAlignmentProperty, horizontal, BindingPriority.Template);
                bar.SetValue(Layoutable.VerticalAlignmentProperty, vertical, BindingPriority.Template);
                bar.Bind(Shape.FillProperty, new DynamicResourceExtension(StringTable.CachedString32()));
            }
        }
    }
}
