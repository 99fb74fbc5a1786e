/*
 * Runs as a Windows service that collects raw log lines from every device the explorer reports and
 * appends them to text journal files. OnStart first builds one LogInfo per journal registry key,
 * plus one for debug output. It then opens the devices that are already present and subscribes to
 * hot-plug events. Each device's raw log lines go to every journal file, and its debug lines go to
 * the debug file. Devices are cached by hardware path, so a device that is unplugged and plugged
 * back in reuses the same object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Multisoft.MSTAR;
using Multisoft.MSTAR.Explorer;
using Multisoft.MSTAR.Logger;
using System.ServiceProcess;

namespace MStarJournal
{
	public class MStarJournal : ServiceBase
	{
		private const string Tag = "MSTAR-TK Journal Service";
		private readonly MStarExplorer _explorer;
		/// <summary>
		/// Keyed by hardware path. Entries are never removed, so a closed device is kept for reuse
		/// on re-add.
		/// </summary>
		private readonly Dictionary<string, MStarDevice> _deviceList;
		private readonly List<LogInfo> _logInfo;
		private LogInfo _dbgInfo;
		private System.ComponentModel.IContainer components;

		public MStarJournal()
		{
			SyncLogger.Enabled = true;
			InitializeComponent();
			_deviceList = new Dictionary<string, MStarDevice>();
			_explorer = new MStarExplorer();
			_logInfo = new List<LogInfo>();
		}

		protected override void OnStart(string[] args)
		{
			SyncLogger.Info(Tag, "Start Service...");

			// The log files are set up before devices are started, so lines raised while a device
			// starts reach the journal and debug files.
			Initialize();

			// Subscribe to device add/remove events
			_explorer.DeviceAddedEvent +=
				explorer_DeviceAddedEvent;
			_explorer.DeviceRemovedEvent +=
				explorer_DeviceRemovedEvent;

			DeviceCollection devices = _explorer.GetDevices();
			foreach (DeviceInfo device in devices)
			{
				OpenDevice(device);
			}
		}

		/// <summary>
		/// A device was added
		/// </summary>
		private void explorer_DeviceAddedEvent(object sender, DeviceChangedEventArgs e)
		{
			SyncLogger.Info(Tag, String.Format("Device Added {0}", e.Device.HardwarePath));

			OpenDevice(e.Device);
		}

		/// <summary>
		/// A device was removed
		/// </summary>
		private void explorer_DeviceRemovedEvent(object sender, DeviceChangedEventArgs e)
		{
			// Removal of a device this service never opened is ignored.
			if (!_deviceList.ContainsKey(e.Device.HardwarePath)) return;

			SyncLogger.Info(Tag, String.Format("Device Removed {0}", e.Device.HardwarePath));

			// Close the device
			MStarDevice device = _deviceList[e.Device.HardwarePath];
			// The entry stays in the dictionary, so a later add event restarts this same instance
			// without attaching its handlers a second time.
			device.Close();
		}

		private void OpenDevice(DeviceInfo info)
		{
			SyncLogger.Info(Tag, "Entering OpenDevice");

			try
			{
				MStarDevice device;
				// Create
				if (!_deviceList.TryGetValue(info.HardwarePath, out device))
				{
					device = _explorer.CreateInstance(info);

					device.DeviceRawLogEvent += device_DeviceLogEvent;
					device.DeviceRawDbgEvent += device_DeviceDbgEvent;

					_deviceList.Add(info.HardwarePath, device);
				}

				// Start runs on every open, including for a cached device.
				device.Start(info.HardwarePath);

				SyncLogger.Info(Tag,
					String.Format("Device Opened {0}", info.HardwarePath));
			}
			catch (Exception ex)
			{
				SyncLogger.Error(Tag,
				                 String.Format("Exception {0} {1}", ex.GetType(), ex.Message));
			}
		}

		private void device_DeviceLogEvent(object sender,
			DeviceRawLogEventArgs e)
		{
			// The raw bytes are decoded with code page 1251, and trailing NUL padding is trimmed.
			String line = Encoding.GetEncoding(1251).GetString(e.Line).TrimEnd('\0');

			foreach (LogInfo info in _logInfo)
			{
				WriteFile(info, line);
			}

			SyncLogger.Info(Tag, line);
		}

		private void device_DeviceDbgEvent(object sender, DeviceRawLogEventArgs e)
		{
			String line = Encoding.GetEncoding(1251).GetString(e.Line).TrimEnd('\0');

			WriteFile(_dbgInfo, line);

			SyncLogger.Info(Tag, line);
		}

		protected override void OnStop()
		{
			SyncLogger.Info(Tag, "Stop Service...");

			// Close all devices
			foreach (MStarDevice device in _deviceList.Values)
			{
				device.Close();
			}
		}

		public static String JournalRegistryPath
		{
			// Both paths are read under HKEY_LOCAL_MACHINE by GetLogInfo and Initialize.
			get { return MStarExplorer.RegistryKey + "\\Journal"; }
		}

		public static String DebugRegistryPath
		{
			get { return MStarExplorer.RegistryKey + "\\Debug"; }
		}

		private static String GetTimeStamp()
		{
			// Colons are not allowed in Windows file names, so a time such as 13:45:07 becomes
			// 13-45-07 in the file name.
			return DateTime.Now.ToString("u", CultureInfo.CurrentUICulture).Replace(":", "-");
		}

		private void WriteFile(LogInfo info, string message)
		{
			// A log that is disabled, or whose file failed to open, is skipped silently.
			if (!info.Enabled) return;

			try
			{
				// The lock is per LogInfo, so device events that arrive at the same time cannot
				// interleave writes to one file.
				lock (info.SyncRoot)
				{
					if (info.Stream != null)
					{
						info.Stream.Write(message);
						SyncLogger.Info(Tag, message);
					}
				}
			}
			catch (Exception e)
			{
				// I/O errors are only reported. Any other exception propagates to the device event
				// that raised it.
				if (e is IOException)
				{
					SyncLogger.Error(Tag, "Unable to write to log file: " + info.FilePath + ".  Reason: " + e.Message);
				}
				else
				{
					SyncLogger.Error(Tag, "Caught Exception in MStarJournal.WriteLogFile(): " + e.Message);
					throw;
				}
			}
		}

		/// <summary>
		/// Builds the file for one registry key. The default folder is the temp path, or AppData if
		/// that is unavailable. If the key is missing, Enabled stays false and no file is opened.
		/// Otherwise the result is Location\Name(timestamp).txt. For example, Location "%TEMP%"
		/// with Name "journal" gives the expanded folder plus "\journal(2024-…)" style timestamped
		/// ".txt".
		/// </summary>
		private LogInfo GetLogInfo(string regPath)
		{
			LogInfo info = new LogInfo();

			string path = String.Empty;

			try
			{
				path = System.IO.Path.GetTempPath();
			}
			catch (System.Security.SecurityException)
			{
			}

			if (path.Length == 0)
			{
				path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}

			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
				{
					if (key != null)
					{
						path = (String) key.GetValue("Location", path);
						String fileName = (string) key.GetValue("Name");

						SyncLogger.Info(Tag, "Location = " + path);
						SyncLogger.Info(Tag, "Name = " + fileName);

						if (!String.IsNullOrEmpty(path))
						{
							path = Environment.ExpandEnvironmentVariables(path);

							if (!Directory.Exists(path))
							{
								SyncLogger.Error(Tag, "The registry key : " + key + " contains an invalid log file location: " + path +
								                                           ".  No log file will be created.");
								// The bad folder is cleared, so the name below starts with a
								// backslash and GetFullPath later resolves it against the root of
								// the current drive.
								path = "";
							}

							if (!String.IsNullOrEmpty(fileName))
							{
								// An invalid name is dropped and only the timestamp is kept, for
								// example "\(…).txt".
								if (!IsFileNameValid(fileName))
								{
									path += "\\(" + GetTimeStamp() + ").txt";
									SyncLogger.Error(Tag, "The registry key : " + key + " contains an invalid log file name: " + fileName +
									                                           ".  " + path + " will be used instead.");
								}
								else
								{
									path += "\\" + fileName + "(" + GetTimeStamp() + ").txt";
								}
								SyncLogger.Info(Tag, "Path = " + path);
							}
							else
							{
								path += "\\(" + GetTimeStamp() + ").txt";
							}
						}

						if (!info.Enabled)
						{
							object objValue = key.GetValue("Enabled");
							// Logging is enabled when "Enabled" is absent, not a DWORD, or a
							// non-zero DWORD; 0 turns it off.
							if(objValue == null || (!(objValue is int)) || ((int)objValue != 0))
							{
								info.Enabled = true;
							}
						}
					}
				}
				SyncLogger.Info(Tag, "Path = " + path);

				// now create the output file
				if(info.Enabled)
				{
					try
					{
						if(path.Length == 0)
							path += "\\(" + GetTimeStamp() + ").txt";

						// This turns a rooted or relative path into an absolute one before the
						// file is opened.
						path = System.IO.Path.GetFullPath(path);

						try
						{
							// Create the text file
							info.Stream = File.AppendText(path);
						}
						catch (IOException)
						{
							// If the file is locked or exists in a conflicting way, one retry is
							// made with "(2)" added, so "journal(ts).txt" becomes
							// "journal(ts)(2).txt". A second failure falls through to the outer
							// catch.
							String folder = System.IO.Path.GetDirectoryName(path);
							path = System.IO.Path.Combine(folder ?? "\\", System.IO.Path.GetFileNameWithoutExtension(path) + "(2)" +
							                                       System.IO.Path.GetExtension(path));
							info.Stream = File.AppendText(path);
						}

						// AutoFlush makes each line reach disk right away, because the writer is
						// never closed.
						info.Stream.AutoFlush = true;
						SyncLogger.Info(Tag, "Opened log file: " + path);
					}
					catch (IOException ex)
					{
						info.Enabled = false;
						SyncLogger.Error(Tag, "Unable to open log file: " + path + ".  No log file will be created.  Reason: " + ex.Message);
						path = "";
					}
				}
			}
			catch (Exception e)
			{
				// A Win32Exception is swallowed. Anything else is rethrown and aborts Initialize,
				// and with it OnStart.
				if (!(e is System.ComponentModel.Win32Exception))
				{
					SyncLogger.Error(Tag,
					                 e + " Exception occurred in Logger.Initialize(): " + e.Message);
					throw;
				}
			}

			// This is stored even when empty, so WriteFile error messages show the path that was
			// attempted.
			info.FilePath = path;

			return info;
		}

		/// <summary>
		/// The base Journal key is always added, even when it is absent (in which case it stays
		/// disabled). Then Journal1, Journal2, and so on are added until the first missing number,
		/// so a gap such as Journal1 and Journal3 without Journal2 stops the scan at 1.
		/// </summary>
		private void Initialize()
		{
			_logInfo.Add(GetLogInfo(JournalRegistryPath));

			int i = 1;
			while(true)
			{
				string regPath = JournalRegistryPath + i;

				// -- check if this registry key exists
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
				{
					if(key == null)
						break;
				}
				// -- get the journaling info for this key
				_logInfo.Add(GetLogInfo(regPath));
				i++;
			}

			_dbgInfo = GetLogInfo(DebugRegistryPath);
		}

		private static bool IsFileNameValid(string filename)
		{
			// The name must be non-empty, must not start with a dot, and must contain neither a
			// platform-invalid file name character nor any of the listed reserved characters.
			return !String.IsNullOrEmpty(filename) &&
			       !filename.StartsWith(".", StringComparison.Ordinal) &&
			       -1 == filename.IndexOfAny(Path.GetInvalidFileNameChars()) &&
			       -1 == filename.IndexOfAny("\\/:*?\"<>|".ToCharArray());
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ServiceName = Tag;
		}

		/// <summary>
		/// Per-target state. Stream stays null when no file is opened, and SyncRoot serialises
		/// writes to it.
		/// </summary>
		private class LogInfo
		{
			public string FilePath;

			public readonly object SyncRoot = new object();
			public StreamWriter Stream;
			public bool Enabled;
		}
	}
}
