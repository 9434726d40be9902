using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Maui.Views;
using MireVel.Bd2ApiDtos;
using MireVel.Dtos;
using MireVel.Models;
using MireVel.Services;
using MireVel.ViewModels;
using MireVel.Views;
using ZXing.Net.Maui;


namespace MireVel.Pages;

[QueryProperty(nameof(RunId), "RunId")]
public partial class RunDetailsPage : ContentPage
{
    public RunDetailsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// One template per page; its factory builds a new RunInnerServiceDetailsViewS each time the
    /// template is applied.
    /// </summary>
    public DataTemplate InnerServiceDetailsTemplate { get; } =
        new DataTemplate(() => new RunInnerServiceDetailsViewS());
}
