/*
 * Stand-in for the restaurant front: loads the Galvoto plug-in and reads commands from the console.
 * Usage: FrontHost.exe <data folder holding front.xml and the seed Galvoto.front.config.xml>
 */
using System;
using System.IO;

namespace FrontHost
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "sample");
			new Front(dataFolder, Console.In, Console.Out).Run();
		}
	}
}
