using MireVel.DataTemplateSelectors;
using MireVel.Models;
using MireVel.Models.Bd2Api;
using MireVel.ViewModels;

using CommunityToolkit.Maui.Extensions;

using System.Runtime.CompilerServices;
using MireVel.Cs;
using ZXing.Net.Maui;

using static MireVel.Constants;

namespace MireVel.Pages;

public partial class RunDetailsPage : ContentPage
{
    public RunDetailsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Leaving the page closes the run through RunVm before the base handler runs, so every
    /// departure releases it.
    /// </summary>
    protected override void OnDisappearing()
    {
        RunVm.Close();
        base.OnDisappearing();    
    }
}
