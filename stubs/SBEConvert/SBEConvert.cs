// Stand-in for SBEConvert.exe, the DirectShow converter that ships beside the service on Windows
// (a Stream Buffer source, then the muxer and file writer that MuxerGuid and WriterGuid name).
// This machine has no DirectShow, so it copies the recording into the target file as the recording
// grows, in place of the remux. It serves ISBEConvert on the IPC channel that Client calls.
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using zaltania.SageMCTuner.Lib;

namespace zaltania.SageMCTuner.SBEConvert
{
	public class SBEConvertObj : MarshalByRefObject, ISBEConvert
	{
		private static ManualResetEvent _closed = new ManualResetEvent(false);

		private Thread _thread;
		private volatile bool _copying;
		private volatile PlayState _state = PlayState.None;
		private long _size;
		private long _sourceSize;
		private DateTime _started;
		private DateTime _stopped;

		static void Main(string[] args)
		{
			ChannelServices.RegisterChannel(new IpcServerChannel(string.Format("SBEConvertChannel{0}", args[0])), false);
			RemotingServices.Marshal(new SBEConvertObj(), "SBEConvertObj.rem");

			_closed.WaitOne();

			// Let the reply to Close go out before the process ends
			Thread.Sleep(500);
			Environment.Exit(0);
		}

		// Alive as long as the process
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public int LoadFile(string sourcePath, string targetPath)
		{
			if (!File.Exists(sourcePath))
			{
				FileLogger.Log(FileLoggerLevel.Error, "LoadFile: no file {0}", sourcePath);
				return -1;
			}

			Stop();

			FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			FileStream target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

			_size = 0;
			_sourceSize = 0;
			_started = DateTime.Now;
			_copying = true;
			_state = PlayState.Playing;

			_thread = new Thread(() => Copy(source, target));
			_thread.IsBackground = true;
			_thread.Start();

			return 0;
		}

		private void Copy(FileStream source, FileStream target)
		{
			byte[] buffer = new byte[65536];

			using (source)
			using (target)
			{
				while (_copying)
				{
					int read = source.Read(buffer, 0, buffer.Length);

					Interlocked.Exchange(ref _sourceSize, source.Length);

					if (read == 0)
					{
						Thread.Sleep(100);
						continue;
					}

					target.Write(buffer, 0, read);
					target.Flush();
					Interlocked.Add(ref _size, read);
				}
			}
		}

		public int Stop()
		{
			if (_thread != null)
			{
				_copying = false;
				_thread.Join();
				_thread = null;
				_stopped = DateTime.Now;
				_state = PlayState.Stopped;
			}

			return 0;
		}

		public double GetDuration()
		{
			if (_state == PlayState.None)
				return 0;

			return ((_state == PlayState.Playing ? DateTime.Now : _stopped) - _started).TotalSeconds;
		}

		public double GetPosition()
		{
			long sourceSize = Interlocked.Read(ref _sourceSize);

			return sourceSize == 0 ? 0 : GetDuration() * Interlocked.Read(ref _size) / sourceSize;
		}

		public PlayState GetPlayState()
		{
			return _state;
		}

		public void Close()
		{
			_closed.Set();
		}

		public long GetSize()
		{
			return Interlocked.Read(ref _size);
		}

		public bool IsAlive()
		{
			return true;
		}
	}
}
