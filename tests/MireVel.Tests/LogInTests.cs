using MireVel.Pages;
using MireVel.ViewModels;
using Xunit;

namespace MireVel.Tests;

[Collection("app")]
public class LogInTests
{
	[Fact]
	public async Task J2_LogInWithPasswordLandsOnSettingsThenCurrentWork()
	{
		await UI.LogInWithTruck("T101");
		Assert.Equal("driver", await UI.OnMain(() => GlobalVm.Instance.Username));
		Assert.Equal("T101", await UI.OnMain(() => GlobalVm.Instance.Truck.FleetNo));
	}
}
