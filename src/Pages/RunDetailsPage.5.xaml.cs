using System.Text.Json;
using MireVel.Data;
using MireVel.Helpers;
using MireVel.Models;
using MireVel.ViewModels;
using MireVel.Views;

namespace MireVel.Pages;

public partial class RunDetailsPage : ContentPage
{
	/// <summary>
	/// Each read builds a new template, and each use creates a fresh view instance.
	/// </summary>
	private DataTemplate InnerCartageDetailsTemplate => new DataTemplate(() => new RunInnerCartageDetailsViewM());
}
