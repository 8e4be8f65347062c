/*
 * Builds two control templates for the login view's content controls. Each one creates a named
 * Border and registers it in the name scope taken from the service provider when there is one. It
 * sets the border's look at template priority and places a ContentPresenter inside that forwards
 * the templated parent's Content and ContentTemplate. The first template draws a one-pixel frame
 * on all sides with resource-driven background and border brushes, and centers its content. The
 * second uses a fixed background and draws only a bottom rule.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Resources;

namespace RennoNo.Views.Rendara;

public partial class LoginView : UserControl
{
	private static partial class LoginViewClosure
	{
		public static object BuildBorderedContent(IServiceProvider services)
		{
			var border = new Border();
			var name = StringTable.StringAt452();
			border.Name = name;
			(services?.GetService(typeof(INameScope)) as INameScope)?.Register(name, border);

			// GetResourceObservable keeps the brush in step with later changes to the resource,
			// rather than reading it once at build time.
			border.Bind(Border.BackgroundProperty, border.GetResourceObservable(StringTable.StringAt634()), BindingPriority.Template);
			border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(StringTable.CachedString32()), BindingPriority.Template);
			// Template priority lets a local value set on the element override these settings.
			border.SetValue(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1), BindingPriority.Template);

			var presenter = new ContentPresenter();
			border.Child = presenter;
			presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
			presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
			presenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
			presenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
			// Lets an underscore-marked character in text content act as an access key.
			presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true, BindingPriority.Template);

			return border;
		}

		public static object BuildBottomRuledContent(IServiceProvider services)
		{
			var border = new Border();
			var name = StringTable.StringAt641();
			border.Name = name;
			(services?.GetService(typeof(INameScope)) as INameScope)?.Register(name, border);

			// A fixed brush here, unlike the resource-bound background of the framed variant.
			border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
			border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(StringTable.CachedString219()), BindingPriority.Template);
			border.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1), BindingPriority.Template);
			// Bottom padding equals the bottom border thickness, so the presenter sits above the
			// one-unit rule.
			border.SetValue(Decorator.PaddingProperty, new Thickness(0, 0, 0, 1), BindingPriority.Template);

			var presenter = new ContentPresenter();
			border.Child = presenter;
			presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
			presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

			return border;
		}
	}
}
