using MireVel.Models.Bd2Api;
using MireVel.Models.Notifications;
using MireVel.Notifications;
using MireVel.Triggers;
using MireVel.ViewModels;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MireVel.Pages;

[QueryProperty(nameof(Message), "message")]
[QueryProperty(nameof(ForceChangePassword), "forceChangePassword")]
public partial class SettingsPage : ContentPage
{
}
