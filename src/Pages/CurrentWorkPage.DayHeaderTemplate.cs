/*
 * Builds the template for day header rows: a bold, centered label showing the bound item as a day
 * and month name.
 */
using MireVel.DataTemplateSelectors;
using MireVel.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml.Diagnostics;

namespace MireVel.Pages;

public partial class CurrentWorkPage : ContentPage, GlobalVm.ITimerListener
{
    private static DataTemplate CreateDayHeaderTemplate()
    {
        // The factory runs once per realized item, so each header gets its own label instance.
        return new DataTemplate(() =>
        {
            var label = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };
            // Path "." binds the item itself, which must be a date; 5 March renders as "5 March",
            // with the month name taken from the current culture.
            label.SetBinding(Label.TextProperty, new Binding(".", stringFormat: "{0:d MMMM}"));
            return label;
        });
    }
}
