/*
 * Builds, in code, the parts of a template for a list of support topics: a horizontal WrapPanel
 * that hosts the items and, for each item, a radio button styled as a tab. All the buttons share
 * one group name, so checking one unchecks the others. Each button binds its checked state two-way
 * to the item's chosen flag, and its text and accessible name to the item's label, through one
 * shared binding helper.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;

namespace RennoNo.Views.Rendara {
    public partial class FicheDuSupportView : UserControl {
        /// <summary>
        /// Each factory takes the service provider passed in by the template loader, ignores it,
        /// and returns a new control.
        /// </summary>
        private class SupportViewBuilder {
            public static object BuildRootPanel(IServiceProvider services) {
                var panel = new WrapPanel();
                panel.Orientation = Orientation.Horizontal;
                return panel;
            }

            public static object BuildRadioButton(IServiceProvider services) {
                var radio = new RadioButton();
                radio.Classes.Add("radioTab");
                radio.GroupName = "crit";
                // TwoWay binding means clicking a tab writes the chosen state back to the bound
                // item, and a change on the item also checks the tab.
                radio.Bind(ToggleButton.IsCheckedProperty, CreateBinding(XamlIlHelpers.SupportTopicChoisiInfo(), BindingMode.TwoWay));
                radio.Bind(AutomationProperties.NameProperty, CreateBinding(XamlIlHelpers.SupportTopicLibelleInfo(), BindingMode.Default));

                var text = new TextBlock();
                radio.Content = text;
                text.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.SupportTopicLibelleInfo(), BindingMode.Default));
                return radio;
            }

            /// <summary>
            /// Builds a one-step path whose accessor follows PropertyChanged notifications from the
            /// data context, so the target updates whenever the bound property changes.
            /// </summary>
            private static CompiledBindingExtension CreateBinding(IPropertyInfo property, BindingMode mode) {
                var path = new CompiledBindingPathBuilder(1)
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                return new CompiledBindingExtension(path) { Mode = mode };
            }
        }
    }
}
