using ZXing.Net.Maui;
using MireVel.DataTemplateSelectors;
using MireVel.Models.Bd2Api;
using MireVel.Resources.Strings;
using MireVel.Utilities;
using MireVel.ViewModels;

namespace MireVel.Pages;

public partial class CleaningDetailsPage : ContentPage
{
    /// <summary>
    /// Page holds no logic here; behaviour comes from its XAML and bindings.
    /// </summary>
    public CleaningDetailsPage()
    {
        // Must run first so named XAML elements exist before any use.
        InitializeComponent();
    }
}
