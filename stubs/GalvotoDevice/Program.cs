/*
 * Stand-in for the Galvoto fiscal printer: starts the device server.
 * Usage: GalvotoDevice.exe [port, default 12345] [guest list, default guests.txt beside the program]
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace GalvotoDevice
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 12345;
			var guests = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guests.txt");
			new Device(guests, Console.Out).Start(port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
