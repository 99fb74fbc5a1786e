// Tests of the MStarJournal service, started and stopped as the service manager does, with its keys
// in a temporary Mono registry and its devices as files in a temporary folder (the SDK stand-in).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Multisoft.MSTAR.Explorer;
using Xunit;
using Service = MStarJournal.MStarJournal;

// The tests share one process's environment: MONO_REGISTRY_PATH, MSTAR_DEVICES and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MStarJournal.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets its own temporary folder, its
	/// own devices folder and a registry with no MSTAR keys; Dispose stops the service, if one was
	/// started, before that folder is deleted.
	/// </summary>
	public class MStarJournalTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "mstar-" + Guid.NewGuid().ToString("N"));
		private readonly string _log;
		/// <summary>
		/// Set only by Start, so it stays null in tests that never start the service, and Dispose
		/// then skips OnStop.
		/// </summary>
		private Service _service;

		static MStarJournalTests()
		{
			// Runs once per process, before any test touches Registry, so every test reads and
			// writes the same registry folder beside the test assembly.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
		}

		public MStarJournalTests()
		{
			_log = Folder("log");
			// Must be set before Start, since the explorer reads MSTAR_DEVICES once, when it is
			// constructed.
			Environment.SetEnvironmentVariable("MSTAR_DEVICES", Folder("devices"));
			// Passing false keeps this from throwing when the key is absent; it drops the keys
			// that the previous test wrote.
			Registry.LocalMachine.DeleteSubKeyTree(MStarExplorer.RegistryKey, false);
		}

		public void Dispose()
		{
			// Stopping first ends the device timers, so none of them still reads a file while its
			// folder is deleted.
			if (_service != null) Call("OnStop");
			Directory.Delete(_dir, true);
		}

		[Fact]
		public void InstallerNamesTheServiceAsTheServiceNamesItself()
		{
			ProjectInstaller installer = new ProjectInstaller();
			ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
			Assert.Equal(new Service().ServiceName, service.ServiceName);
			Assert.Equal("MSTAR-TK Journal", service.DisplayName);
			Assert.Equal(ServiceStartMode.Automatic, service.StartType);
			Assert.Equal(ServiceAccount.NetworkService, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
		}

		[Fact]
		public void JournalLinesOfEveryDeviceReachEveryJournal()
		{
			// "Journal" and "Journal1" are two journals; each line from either device must appear
			// in both files.
			Key("Journal", "Location", _log, "Name", "journal");
			Key("Journal1", "Location", _log, "Name", "copy");
			string p1 = Device("p1"), p2 = Device("p2");
			Start();
			Append(p1, "hello\n");
			// Append writes code page 1251, but WaitFor decodes with StreamReader's default
			// encoding, so this line matches only if the service re-encodes the Cyrillic bytes.
			Append(p2, "Привет, мир\n");
			foreach (string name in new[] { "journal", "copy" })
			{
				WaitFor(name, "hello\n");
				WaitFor(name, "Привет, мир\n");
			}
		}

		[Fact]
		public void DebugLinesOfAStartingDeviceReachTheDebugFile()
		{
			Key("Debug", "Location", _log, "Name", "debug");
			string p1 = Device("p1");
			Start();
			WaitFor("debug", "Started " + p1 + "\n");
		}

		[Fact]
		public void DevicePluggedInWhileRunningIsOpenedAndOneRemovedIsClosed()
		{
			Key("Journal", "Location", _log, "Name", "journal");
			Key("Debug", "Location", _log, "Name", "debug");
			Start();
			// The device appears after Start, so it is found only by the explorer's poll.
			string p = Device("p");
			WaitFor("debug", "Started " + p);
			Append(p, "one\n");
			WaitFor("journal", "one\n");
			File.Delete(p);
			WaitFor("debug", "Closed " + p);
			Device("p");
			// Matching the whole sequence checks that the removed device was closed once and
			// reopened once, with no extra start in between.
			WaitFor("debug", String.Format("Started {0}\nClosed {0}\nStarted {0}\n", p));
			Append(p, "two\n");
			// The whole journal must equal "one\ntwo\n", so the reopened device begins reading at
			// the end of its new empty file.
			Assert.Equal("one\ntwo\n", WaitFor("journal", "two\n"));
		}

		[Fact]
		public void StopClosesEveryDevice()
		{
			Key("Journal", "Location", _log, "Name", "journal");
			Key("Debug", "Location", _log, "Name", "debug");
			string p1 = Device("p1"), p2 = Device("p2");
			Start();
			Call("OnStop");
			WaitFor("debug", "Closed " + p1 + "\n");
			WaitFor("debug", "Closed " + p2 + "\n");
			Append(p1, "late\n");
			// 500 ms is several of the device's 100 ms polls, so a device that was still open
			// would have copied "late" by now.
			Thread.Sleep(500);
			// Every text contains "", so WaitFor returns at its first read; the assert then checks
			// that the journal file is empty.
			Assert.Equal("", WaitFor("journal", ""));
		}

		[Fact]
		public void EnabledIsOnUnlessADwordZeroAndNumberedKeysStopAtTheFirstGap()
		{
			// An int is stored as a DWORD and a string as a string value, so only "off" holds
			// DWORD 0; "Journal2" holds the text "0" and stays on. "Journal3" is missing, so
			// "Journal4" is never read.
			Key("Journal", "Location", _log, "Name", "off", "Enabled", 0);
			Key("Journal1", "Location", _log, "Name", "on", "Enabled", 1);
			Key("Journal2", "Location", _log, "Name", "text", "Enabled", "0");
			Key("Journal4", "Location", _log, "Name", "gap");
			Start();
			Assert.Equal(new[] { "on", "text" }, Files().Select(f => f.Substring(0, f.IndexOf('('))).OrderBy(f => f));
		}

		[Fact]
		public void LocationIsExpandedAndDefaultsToTheTempFolder()
		{
			string name = "journal-" + Guid.NewGuid().ToString("N");
			Environment.SetEnvironmentVariable("MSTAR_LOG", _log);
			Key("Journal", "Name", name);
			Key("Journal1", "Location", "%MSTAR_LOG%", "Name", "expanded");
			// The test expects this journal, whose folder does not exist, in the root folder "/",
			// and the one with no Location in the temp folder.
			Key("Journal2", "Location", Path.Combine(_dir, "missing"), "Name", name);
			Start();
			string[][] files = new[] { Path.GetTempPath(), "/" }.Select(f => Directory.GetFiles(f, name + "(*).txt")).ToArray();
			// The files are deleted before any assert runs, so a failure leaves nothing behind in
			// these shared folders.
			Array.ForEach(files.SelectMany(f => f).ToArray(), File.Delete);
			Assert.All(files, f => Assert.Single(f));
			Assert.Single(Files(), f => f.StartsWith("expanded("));
		}

		[Fact]
		public void AnUnusableNameKeepsOnlyTheTimestamp()
		{
			Key("Journal", "Location", Folder("dot"), "Name", ".hidden");
			Key("Journal1", "Location", Folder("colon"), "Name", "a:b");
			Key("Journal2", "Location", Folder("none"));
			Start();
			foreach (string folder in new[] { "dot", "colon", "none" })
			{
				// Each file name is only "(yyyy-MM-dd HH-mm-ssZ).txt", the same whether the name
				// starts with a dot, holds a colon or is missing.
				Assert.Matches(@"^\(\d{4}-\d\d-\d\d \d\d-\d\d-\d\dZ\)\.txt$", Path.GetFileName(Directory.GetFiles(Path.Combine(_dir, folder)).Single()));
			}
		}

		[Fact]
		public void AFileInUseIsOpenedAgainOnceAsTwo()
		{
			Key("Journal", "Location", _log, "Name", "busy");
			Key("Journal1", "Location", _log, "Name", "stuck");
			// For the current second and the next two, this creates and locks busy(t).txt,
			// stuck(t).txt and stuck(t)(2).txt, with t in the "u" format and its colons replaced
			// by dashes, so the service's timestamp is covered even if the second changes during
			// Start.
			FileStream[] locks = Enumerable.Range(0, 3).SelectMany(s => new[] { "busy({0}).txt", "stuck({0}).txt", "stuck({0})(2).txt" }
				.Select(f => File.Open(Path.Combine(_log, String.Format(f, DateTime.Now.AddSeconds(s).ToString("u", CultureInfo.CurrentUICulture).Replace(":", "-"))), FileMode.Create, FileAccess.Write, FileShare.None))).ToArray();
			Start();
			Array.ForEach(locks, l => l.Dispose());
			// busy(t).txt is taken, so the service opens busy(t)(2).txt instead.
			Assert.Single(Files(), f => f.StartsWith("busy(") && f.EndsWith(")(2).txt"));
			// The six files are the ones created above; the count shows that the service made no
			// third try once both stuck names were taken.
			Assert.Equal(6, Files().Count(f => f.StartsWith("stuck(")));
		}

		private string Folder(string name)
		{
			return Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
		}

		private string Device(string name)
		{
			string path = Path.Combine(Environment.GetEnvironmentVariable("MSTAR_DEVICES"), name);
			// Writing the empty text also truncates a file that already exists, which gives a new
			// empty device.
			File.WriteAllText(path, "");
			return path;
		}

		private static void Append(string device, string line)
		{
			File.AppendAllText(device, line, Encoding.GetEncoding(1251));
		}

		private static void Key(string name, params object[] values)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MStarExplorer.RegistryKey + "\\" + name))
			{
				// The values come in name and value pairs; the type of each value decides the
				// registry value type.
				for (int i = 0; i < values.Length; i += 2) key.SetValue((string) values[i], values[i + 1]);
			}
		}

		private void Start()
		{
			_service = new Service();
			// The service is started the way the service manager does it, with no arguments.
			Call("OnStart", new object[] { new string[0] });
		}

		private void Call(string method, params object[] args)
		{
			// OnStart and OnStop are protected on ServiceBase; invoking the base method through
			// reflection still runs the service's override.
			typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_service, args);
		}

		private string[] Files()
		{
			return Directory.GetFiles(_log).Select(Path.GetFileName).ToArray();
		}

		/// <summary>Asserts that the log file named <paramref name="name"/> holds <paramref name="text"/> within five seconds.</summary>
		private string WaitFor(string name, string text)
		{
			for (int i = 0; ; i++)
			{
				// Single throws unless exactly one file carries this name.
				string file = Directory.GetFiles(_log, name + "(*).txt").Single();
				// FileShare.ReadWrite lets the file be read while the service still holds it open
				// for writing.
				using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					string content = reader.ReadToEnd();
					// The check runs up to 51 times, 100 ms apart; the last pass asserts anyway,
					// so a missing text fails with the content shown.
					if (content.Contains(text) || i == 50)
					{
						Assert.Contains(text, content);
						return content;
					}
				}
				Thread.Sleep(100);
			}
		}
	}
}
