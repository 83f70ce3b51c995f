using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Brarovo.Front.Api.Galvoto;
using FrontHost;
using GalvotoDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvoto.Tests
{
	/// <summary>
	/// FrontHost on a copy of the sample data in a temporary folder, with the device stand-in in-process
	/// on a free loopback port that the seed config points at.
	/// </summary>
	internal sealed class HostRun : IDisposable
	{
		private static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(HostRun).Assembly.CodeBase).LocalPath);
		private readonly StringWriter deviceOutput = new StringWriter();

		public HostRun(Action<XElement> configure = null)
		{
			Folder = Path.Combine(Path.GetTempPath(), "galvoto-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			File.Copy(Path.Combine(Bin, "sample", "front.xml"), Path.Combine(Folder, "front.xml"));
			Device = new Device(Path.Combine(Bin, "guests.txt"), deviceOutput);
			Device.Start(0);
			var seed = XElement.Load(Path.Combine(Bin, "sample", "Galvoto.front.config.xml"));
			seed.Element("Port").Value = Device.Port.ToString(CultureInfo.InvariantCulture);
			configure?.Invoke(seed);
			seed.Save(Path.Combine(Folder, "Galvoto.front.config.xml"));
		}

		public string Folder { get; }
		public Device Device { get; }
		public Front Front { get; private set; }
		public string DeviceOutput => deviceOutput.ToString();
		public string ConfigFile => Path.Combine(Folder, "Configs", "Galvoto", "Galvoto.front.config.xml");

		/// <summary>Sets up the front without starting the plug-in; the lines answer its dialogs.</summary>
		public Front CreateFront(TextWriter output = null, params string[] input)
		{
			Front = new Front(Folder, new StringReader(string.Join("\n", input)), output ?? new StringWriter());
			// the plug-in keeps its settings for the process; each front loads them anew
			typeof(GalvotoConfig).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			return Front;
		}

		/// <summary>Loads the plug-in and waits until it has read the printer, as the device saw it.</summary>
		public void Start()
		{
			Front.Start();
			WaitForDevice("args [3]");
		}

		/// <summary>Waits up to five seconds for the device to print the text.</summary>
		public bool WaitForDevice(string text)
		{
			for (var wait = 0; wait < 100 && !DeviceOutput.Contains(text); wait++)
				Thread.Sleep(50);
			return DeviceOutput.Contains(text);
		}

		/// <summary>Runs the typed commands (and dialog answers) as FrontHost does and returns what it printed.</summary>
		public string Run(params string[] lines)
		{
			var output = new StringWriter();
			CreateFront(output, lines);
			Start();
			Front.RunCommands();
			Front.Stop();
			return output.ToString();
		}

		public void Dispose()
		{
			Device.Stop();
			Directory.Delete(Folder, true);
		}
	}
}
