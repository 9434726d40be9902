/*
 * Checks the map page through the Google Maps object behind its CustomMapHandler. The fleet map
 * must show the server's truck markers and fit its region around them. A single-truck map must
 * centre on that truck and switch its style with the device theme, but only while its page is
 * open.
 */
using AndroidLauncher;
using MireVel.Pages;
using MireVel.Platforms.Android;
using Xunit;

namespace MireVel.Tests;

[Collection("app")]
public class MapTests
{
	/// <summary>
	/// The null checks in the waits below allow for a map that has not been created yet.
	/// </summary>
	static Android.Gms.Maps.GoogleMap GoogleMap(MapPage page) => ((CustomMapHandler)page.Map.Handler).Map;

	[Fact]
	public async Task J18_MapShowsTheServersTruckMarkersAndMovesToThem()
	{
		await UI.LogInWithTruck("T101");
		await UI.OnMain(() => AppShell.Instance.GoToAsync("//map"));
		var page = await UI.UntilPage<MapPage>();
		await UI.Until(() => GoogleMap(page)?.Markers.Count == 3, "three markers");

		var markers = await UI.OnMain(() => GoogleMap(page).Markers.OrderBy(a => a.Title).ToArray());
		// Marker titles start with the fleet number followed by a comma, so only that first part
		// is compared.
		Assert.Equal(["T101", "T102", "T105"], markers.Select(a => a.Title.Split(',')[0]));
		Assert.Equal(new(-37.79, 175.283), markers[0].Position);
		Assert.All(markers, a => Assert.NotNull(a.Icon));
		var region = await UI.OnMain(() => page.Map.VisibleRegion);
		// Rounding to 4 and 3 places keeps floating-point noise out of the comparison of the
		// fitted region's centre and span.
		Assert.Equal((-39.6595, 175.0595), (Math.Round(region.Center.Latitude, 4), Math.Round(region.Center.Longitude, 4)));
		Assert.Equal((3.839, 2.485), (Math.Round(region.LatitudeDegrees, 3), Math.Round(region.LongitudeDegrees, 3)));
	}

	[Fact]
	public async Task J18_OwnTruckMapCentresOnItsPinAndFollowsTheTheme()
	{
		await UI.LogInWithTruck("T101");
		await UI.OnMain(() => AppShell.Instance.Navigation.PushAsync(new MapPage("T101", false)));
		var page = await UI.UntilPage<MapPage>();
		await UI.Until(() => GoogleMap(page)?.Markers.Count == 1, "one marker");
		Assert.StartsWith("T101,", await UI.OnMain(() => GoogleMap(page).Markers[0].Title));
		var region = await UI.OnMain(() => page.Map.VisibleRegion);
		// A single truck's map centres exactly on its pin, with a span of 0.18 degrees of latitude
		// once rounded.
		Assert.Equal((-37.79, 175.283, 0.18), (region.Center.Latitude, region.Center.Longitude, Math.Round(region.LatitudeDegrees, 2)));

		await AndroidHost.Theme(dark: true);
		// The dark theme sets a style JSON that contains geometry rules; the light theme resets it
		// to an empty JSON array.
		Assert.Contains("geometry", await UI.OnMain(() => GoogleMap(page).Style));
		await AndroidHost.Theme(dark: false);
		Assert.Equal("[]", await UI.OnMain(() => GoogleMap(page).Style));

		// Once its page is closed, the map follows the theme no more.
		var map = await UI.OnMain(() => GoogleMap(page));
		await UI.OnMain(() => AppShell.Instance.Navigation.PopAsync());
		await UI.UntilPage<CurrentWorkPage>();
		await AndroidHost.Theme(dark: true);
		// The style is read while the theme is dark, and the theme is turned back to light before
		// the assert, so a failure still leaves the device light.
		var style = await UI.OnMain(() => map.Style);
		await AndroidHost.Theme(dark: false);
		Assert.Equal("[]", style);
	}
}
