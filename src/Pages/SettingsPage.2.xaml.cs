using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

using MireVel.ViewModels;

// explicit
using TextAlignment = Microsoft.Maui.TextAlignment;
using Label = Microsoft.Maui.Controls.Label;
using Color = Microsoft.Maui.Graphics.Color;
using View = Microsoft.Maui.Controls.View;

namespace MireVel.Pages;

[QueryProperty(nameof(Message), "message")]
[QueryProperty(nameof(ForceChangePassword), "forceChangePassword")]
public partial class SettingsPage : ContentPage
{
}
