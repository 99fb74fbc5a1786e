// Stand-in for an MSTAR-TK printer driven through the printer SDK: the device is a file, and each
// complete line appended to it after Start is one journal line, raised as the bytes written.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Multisoft.MSTAR
{
	public class MStarDevice
	{
		public event EventHandler<DeviceRawLogEventArgs> DeviceRawLogEvent;
		public event EventHandler<DeviceRawLogEventArgs> DeviceRawDbgEvent;

		private readonly object _sync = new object();
		private readonly MemoryStream _pending = new MemoryStream();
		private FileStream _stream;
		private Timer _timer;
		private string _path;

		public void Start(string path)
		{
			lock (_sync)
			{
				Stop();
				_stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				_stream.Seek(0, SeekOrigin.End);
				_path = path;
				_timer = new Timer(Read, _stream, 100, 100);
				Raise(DeviceRawDbgEvent, "Started " + path);
			}
		}

		public void Close()
		{
			lock (_sync)
			{
				if (Stop()) Raise(DeviceRawDbgEvent, "Closed " + _path);
			}
		}

		private bool Stop()
		{
			if (_stream == null) return false;
			_timer.Dispose();
			_stream.Dispose();
			_stream = null;
			_pending.SetLength(0);
			return true;
		}

		private void Read(object stream)
		{
			lock (_sync)
			{
				if (stream != _stream) return;
				int b;
				while ((b = _stream.ReadByte()) != -1)
				{
					_pending.WriteByte((byte) b);
					if (b != '\n') continue;
					byte[] line = _pending.ToArray();
					_pending.SetLength(0);
					Raise(DeviceRawLogEvent, line);
				}
			}
		}

		private void Raise(EventHandler<DeviceRawLogEventArgs> handler, string text)
		{
			Raise(handler, Encoding.GetEncoding(1251).GetBytes(text + Environment.NewLine));
		}

		private void Raise(EventHandler<DeviceRawLogEventArgs> handler, byte[] line)
		{
			if (handler != null) handler(this, new DeviceRawLogEventArgs(line));
		}
	}

	public class DeviceRawLogEventArgs : EventArgs
	{
		public DeviceRawLogEventArgs(byte[] line)
		{
			Line = line;
		}

		public byte[] Line { get; private set; }
	}
}
