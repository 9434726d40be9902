namespace MireVel.Pages;
using MireVel.Views;
using Microsoft.Maui.Controls;

public partial class RunDetailsPage : Microsoft.Maui.Controls.ContentPage {

    /// <summary>
    /// The factory runs once per displayed item, so rows never share a view.
    /// </summary>
    private readonly DataTemplate innerCartageDetailsTemplate = new DataTemplate(() => new RunInnerCartageDetailsViewS());
}
