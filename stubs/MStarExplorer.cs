// Stand-in for the MSTAR-TK printer SDK's device explorer: a printer is a file in the folder that
// the environment variable MSTAR_DEVICES names, and its full path is its hardware path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Multisoft.MSTAR.Explorer
{
	public class MStarExplorer
	{
		public const string RegistryKey = "SOFTWARE\\Multisoft\\MSTAR";

		public event EventHandler<DeviceChangedEventArgs> DeviceAddedEvent;
		public event EventHandler<DeviceChangedEventArgs> DeviceRemovedEvent;

		private readonly string _folder = Environment.GetEnvironmentVariable("MSTAR_DEVICES");
		private readonly Timer _timer;
		private HashSet<string> _present;

		public MStarExplorer()
		{
			_present = List();
			_timer = new Timer(Poll, null, 250, 250);
		}

		public DeviceCollection GetDevices()
		{
			DeviceCollection devices = new DeviceCollection();
			foreach (string path in List())
			{
				devices.Add(new DeviceInfo(path));
			}
			return devices;
		}

		public MStarDevice CreateInstance(DeviceInfo info)
		{
			return new MStarDevice();
		}

		private HashSet<string> List()
		{
			return new HashSet<string>(Directory.Exists(_folder) ? Directory.GetFiles(_folder) : new string[0]);
		}

		private void Poll(object state)
		{
			lock (_timer)
			{
				HashSet<string> now = List();
				foreach (string path in now)
				{
					if (!_present.Contains(path)) Raise(DeviceAddedEvent, path);
				}
				foreach (string path in _present)
				{
					if (!now.Contains(path)) Raise(DeviceRemovedEvent, path);
				}
				_present = now;
			}
		}

		private void Raise(EventHandler<DeviceChangedEventArgs> handler, string path)
		{
			if (handler != null) handler(this, new DeviceChangedEventArgs(new DeviceInfo(path)));
		}
	}

	public class DeviceCollection : List<DeviceInfo>
	{
	}

	public class DeviceInfo
	{
		public DeviceInfo(string hardwarePath)
		{
			HardwarePath = hardwarePath;
		}

		public string HardwarePath { get; private set; }
	}

	public class DeviceChangedEventArgs : EventArgs
	{
		public DeviceChangedEventArgs(DeviceInfo device)
		{
			Device = device;
		}

		public DeviceInfo Device { get; private set; }
	}
}
