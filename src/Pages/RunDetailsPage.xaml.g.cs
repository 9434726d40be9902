#pragma warning disable

#nullable disable
namespace MireVel.Pages;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using MireVel.Views;

public partial class RunDetailsPage : ContentPage
{
    private static DataTemplate CreateInnerCartageDocketsTemplate()
    {
        return new DataTemplate(() =>
        {
            RunInnerCartageDocketsViewM docketsView = new RunInnerCartageDocketsViewM();
            NameScope docketsNameScope = new NameScope();
            NameScope.SetNameScope(docketsView, docketsNameScope);
            return docketsView;
        });
    }
}
#pragma warning restore
