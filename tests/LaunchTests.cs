/*
 * Each test points the launcher at its own temporary data folder and a fresh port through
 * environment variables, runs one launch with console output captured, then checks the logged
 * lines and the cached file; Dispose removes the data folder after each test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Obromex.PicasaUploader;
using Xunit;

// The launch jobs, through Bootstrap.Start as Program runs it, against the update server stand-in on a free loopback port.
public class LaunchTests : IDisposable
{
	private readonly string dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	private readonly string module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainModule.dll");
	private readonly string prefix;

	/// <summary>
	/// Where the launcher is expected to keep its module under the XDG_DATA_HOME set below.
	/// </summary>
	private string Cache { get { return Path.Combine(dataHome, "MivoLin", "MivoLin.dll"); } }

	public LaunchTests()
	{
		// Binding port 0 makes the system pick a free loopback port, which is released again so
		// the server's HttpListener can bind it.
		TcpListener port = new TcpListener(IPAddress.Loopback, 0);
		port.Start();
		// HttpListener prefixes must end with a slash.
		prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/liveAPI/";
		port.Stop();
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		Environment.SetEnvironmentVariable("UPDATE_URL", prefix);
	}

	public void Dispose()
	{
		if (Directory.Exists(dataHome)) Directory.Delete(dataHome, true);
	}

	private string Launch(UpdateServer server, bool cached)
	{
		if (cached)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Cache));
			File.Copy(module, Cache);
		}
		// Server, launcher and module all run in this process, so redirecting Console captures the
		// server's request log and the module's start line together.
		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		Console.SetOut(output);
		server.Start();
		try
		{
			new Bootstrap().Start();
		}
		finally
		{
			server.Stop();
			Console.SetOut(console);
		}
		return output.ToString();
	}

	[Fact]
	public void FirstStartDownloadsCachesAndStartsTheModule()
	{
		string output = Launch(new UpdateServer(prefix, module), false);
		Assert.Contains("POST currentVersion 0.0.0.0", output);
		Assert.Equal(File.ReadAllBytes(module), File.ReadAllBytes(Cache));
		Assert.Contains("main module 1.0.0.0 started, latest version 1.0.0.0", output);
	}

	[Fact]
	public void CachedModuleWithNothingNewerStartsWithoutDownload()
	{
		string output = Launch(new UpdateServer(prefix, module), true);
		Assert.Contains("POST currentVersion 1.0.0.0", output);
		// The cached module equals the served one, so canUpdate is 0 and no download request is
		// made.
		Assert.DoesNotContain("GET", output);
		Assert.Contains("main module 1.0.0.0 started", output);
		// reading the cached version must leave the file free to be replaced (mapped here, locked on Windows)
		Assert.DoesNotContain(Cache, File.ReadAllText("/proc/self/maps"));
	}

	[Fact]
	public void ExitFromServerDownloadsAndStartsNothing()
	{
		string output = Launch(new UpdateServer(prefix, module) { Exit = true }, false);
		Assert.Contains("POST", output);
		Assert.DoesNotContain("GET", output);
		Assert.DoesNotContain("main module", output);
		// Exit from the server must stop the launch before anything is written to the cache.
		Assert.False(File.Exists(Cache));
	}

	[Fact]
	public void FailedDownloadStartsTheCachedModule()
	{
		// any assembly newer than the cached module will do: its download fails
		UpdateServer server = new UpdateServer(prefix, typeof(Assert).Assembly.Location) { Url = prefix + "missing.dll" };
		string output = Launch(server, true);
		// The Url override points at a file the server does not have, so its fallback branch
		// answers 404.
		Assert.Contains("GET /liveAPI/missing.dll: 404", output);
		Assert.Contains("main module 1.0.0.0 started, latest version 2.9.3.0", output);
	}
}
