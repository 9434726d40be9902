using System.Diagnostics;
using System.Net.Sockets;
using AndroidLauncher;
using Xunit;

namespace MireVel.Tests;

/// <summary>
/// The app runs once for all tests, as a user runs it: the tenant server's replacement on
/// 127.0.0.1:5080 and the app on its Android host stand-in, with its data folder (HOME) new.
/// The host's main loop and the app's singletons belong to the whole process.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
	public static string Home { get; } = Directory.CreateTempSubdirectory("mirevel-").FullName;

	static Process _server;
	static readonly List<string> _serverLines = new();

	public async Task InitializeAsync()
	{
		Environment.SetEnvironmentVariable("HOME", Home);
		await StartServerAsync();
		await AndroidHost.Start();
		PageAtStart = await UI.UntilPage<Page>();
	}

	/// <summary>The first page the user saw after the start.</summary>
	public static Page PageAtStart { get; private set; }

	public async Task DisposeAsync()
	{
		await AndroidHost.Stop();
		StopServer();
	}

	public static async Task StartServerAsync()
	{
		var root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "MireVel.sln"))) root = Path.GetDirectoryName(root);
		var config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
		var start = new ProcessStartInfo("dotnet", $"stubs/Bd2ApiServer/bin/{config}/net10.0/Bd2ApiServer.dll --urls http://127.0.0.1:5080")
		{
			WorkingDirectory = root,
			RedirectStandardOutput = true,
		};
		_server = Process.Start(start);
		_server.OutputDataReceived += (_, e) => { lock (_serverLines) _serverLines.Add(e.Data); };
		_server.BeginOutputReadLine();
		while (true)
		{
			try
			{
				using var client = new TcpClient();
				await client.ConnectAsync("127.0.0.1", 5080);
				return;
			}
			catch (SocketException)
			{
				Assert.False(_server.HasExited, "The server replacement did not start");
				await Task.Delay(100);
			}
		}
	}

	public static void StopServer()
	{
		_server.Kill(true);
		_server.WaitForExit();
	}

	/// <summary>The server's console lines so far (one-time codes, mails).</summary>
	public static string[] ServerLines()
	{
		lock (_serverLines) return _serverLines.ToArray();
	}
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
