/*
 * Builds the MAUI app with maps, one embedded icon font and a custom handler for CustomMapView.
 * Before the builder runs, it uses reflection to replace the non-public change callbacks of
 * Border's StrokeShape and Stroke bindable properties with empty delegates. After that, changing
 * those properties no longer runs whatever callbacks they held.
 */
using System.Reflection;
using MireVel.Platforms.Android;
using MireVel.Views;

namespace MireVel;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		ApplyBorderPerformanceWorkaround();

		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
			.UseMauiMaps()
			.ConfigureFonts(fonts => fonts.AddEmbeddedResourceFont(typeof(MauiProgram).Assembly, "fa-solid-900.ttf", "FontAwesome6Solid"))
			.ConfigureMauiHandlers(handlers => handlers.AddHandler<CustomMapView, CustomMapHandler>());

		return builder.Build();
	}

	static void ApplyBorderPerformanceWorkaround()
	{
		// The null-forgiving operator means that if either property cannot be found, the SetValue
		// calls below throw and app startup fails.
		PropertyInfo prePropInfo = typeof(BindableProperty).GetProperty("PropertyChanging", BindingFlags.NonPublic | BindingFlags.Instance)!;
		PropertyInfo postPropInfo = typeof(BindableProperty).GetProperty("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance)!;

		prePropInfo.SetValue(Border.StrokeShapeProperty, (BindableProperty.BindingPropertyChangingDelegate)((_, _, _) => { }));
		postPropInfo.SetValue(Border.StrokeShapeProperty, (BindableProperty.BindingPropertyChangedDelegate)((_, _, _) => { }));

		prePropInfo.SetValue(Border.StrokeProperty, (BindableProperty.BindingPropertyChangingDelegate)((_, _, _) => { }));
		postPropInfo.SetValue(Border.StrokeProperty, (BindableProperty.BindingPropertyChangedDelegate)((_, _, _) => { }));
	}
}
