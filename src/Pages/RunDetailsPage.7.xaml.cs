namespace MireVel.Pages;

using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Controls;
using MireVel.Views;
using MireVel.API.Managers;
using Microsoft.Maui.Controls.Maps;
using MireVel.ViewModels;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Core;
using MireVel.Utils;
using MireVel.API.Models;

public partial class RunDetailsPage : ContentPage
{
	/// <summary>
	/// Returns a new view on every call, so no two services share one instance.
	/// </summary>
	internal object LoadDataTemplate()
	{
		return new Views.RunInnerServiceDetailsViewM();
	}
}
