using MireVel.Pages;
using MireVel.ViewModels;
using Xunit;

namespace MireVel.Tests;

[Collection("app")]
public class StartTests
{
	[Fact]
	public async Task J1_AppStartsOnTheLogInPage()
	{
		var page = await UI.UntilPage<LogInPage>();
		Assert.IsType<LogInVm>(await UI.OnMain(() => page.BindingContext));
	}
}
