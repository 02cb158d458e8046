/*
 * Process entry point: hands the whole launch to Bootstrap.Start on a single-threaded apartment
 * thread, as Windows Forms needs.
 */
using System;

namespace Obromex.PicasaUploader
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			new Bootstrap().Start();
		}
	}
}
