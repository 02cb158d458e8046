// Stand-in for the main module that the update server serves and the launcher starts (the real program can't be had here).
using System;
using System.Xml;
using Obromex.Wrapper;

public class MainModule : IStart
{
	public void Start(XmlDocument xml)
	{
		Console.WriteLine("main module {0} started, latest version {1}", GetType().Assembly.GetName().Version, xml.SelectSingleNode("/response/latestVersion").InnerText);
	}
}
