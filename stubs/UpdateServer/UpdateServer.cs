// Stand-in for the update server that the launcher asks at UPDATE_URL (the real one can't be had here).
// Answers getUpdateInfo from the request and the MODULE file, serves that file, and listens on loopback only.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

public class UpdateServer
{
	private readonly HttpListener listener = new HttpListener();
	private readonly string prefix;
	private readonly string module;
	public string Message, News, Url;
	public bool Exit, NeedUpdate;

	public UpdateServer(string prefix, string module)
	{
		this.prefix = prefix;
		this.module = module;
		listener.Prefixes.Add(prefix);
	}

	private string ModuleUrl { get { return prefix + Path.GetFileName(module); } }

	public void Start()
	{
		listener.Start();
		new Thread(() =>
		{
			try
			{
				while (true) Answer(listener.GetContext());
			}
			catch (Exception) { }
		}) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		listener.Close();
	}

	private void Answer(HttpListenerContext context)
	{
		byte[] body;
		if (context.Request.HttpMethod == "POST")
		{
			string form = new StreamReader(context.Request.InputStream).ReadToEnd();
			string data = WebUtility.UrlDecode(form.Split('&').First(p => p.StartsWith("data=")).Substring(5));
			XmlDocument request = new XmlDocument();
			request.LoadXml(data);
			Version current = new Version(request.SelectSingleNode("/request/parameters/currentVersion").InnerText);
			Version latest = AssemblyName.GetAssemblyName(module).Version;
			bool canUpdate = current < latest;
			XElement response = new XElement("response",
				new XElement("latestVersion", latest),
				new XElement("canUpdate", canUpdate ? 1 : 0),
				new XElement("needUpdate", NeedUpdate && canUpdate ? 1 : 0),
				new XElement("message", Message),
				new XElement("exit", Exit ? 1 : 0),
				canUpdate ? new XElement("updateInfo", new XElement("description", News), new XElement("url", Url ?? ModuleUrl)) : null);
			string answer = response.ToString(SaveOptions.DisableFormatting);
			Console.WriteLine("POST currentVersion {0}: {1}", current, answer);
			body = System.Text.Encoding.UTF8.GetBytes(answer);
		}
		else if (context.Request.Url.AbsolutePath == new Uri(ModuleUrl).AbsolutePath)
		{
			body = File.ReadAllBytes(module);
			Console.WriteLine("GET {0}: {1} bytes", context.Request.Url.AbsolutePath, body.Length);
		}
		else
		{
			Console.WriteLine("GET {0}: 404", context.Request.Url.AbsolutePath);
			context.Response.StatusCode = 404;
			body = new byte[0];
		}
		context.Response.OutputStream.Write(body, 0, body.Length);
		context.Response.Close();
	}

	public static void Main(string[] args)
	{
		UpdateServer server = new UpdateServer(args[0], args[1]);
		for (int i = 2; i < args.Length; i++)
		{
			switch (args[i])
			{
				case "--message": server.Message = args[++i]; break;
				case "--news": server.News = args[++i]; break;
				case "--url": server.Url = args[++i]; break;
				case "--exit": server.Exit = true; break;
				case "--need-update": server.NeedUpdate = true; break;
			}
		}
		server.Start();
		Console.WriteLine("Listening on {0}, serving {1}", args[0], args[1]);
		Thread.Sleep(Timeout.Infinite);
	}
}
