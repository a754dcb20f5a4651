/*
 * Exercises the tuner service end to end over its TCP line protocol. xUnit builds a new instance
 * per test, so each test gets its own MCTuner on a free loopback port, a target file path, and
 * Media Center's RecordPath pointed at a temporary folder, where the EventSchedule stub puts its
 * recordings; Dispose stops and tears all of this down. One test instead launches SageMCTuner.exe
 * under mono-service and reads /proc to find the converter processes it starts. Send, WaitFor and
 * ReadAll are shared with LibraryTests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using zaltania.SageMCTuner.Lib;

namespace zaltania.SageMCTuner.Tests
{
	public class TunerTests : IDisposable
	{
		private const string RecordingKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Service\\Recording";

		private string _recordFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mpg");
		private int _port = FreePort();
		private MCTuner _tuner = new MCTuner();
		/// <summary>
		/// Field initializers run before the constructor, so this snapshot holds RecordPath as it
		/// was before the test set it, and Dispose restores that value.
		/// </summary>
		private RegistryRestore _recording = new RegistryRestore(RecordingKey);

		public TunerTests()
		{
			Directory.CreateDirectory(_recordFolder);
			// The stub ScheduleEvent reads RecordPath when it's created, so recordings land in
			// _recordFolder, which the tests inspect.
			_recording.Set("RecordPath", _recordFolder);

			_tuner.Start(_port);
			// WaitFor ignores the connection errors thrown while the listener is still starting.
			Assert.True(WaitFor(() => Send(_port, "NOOP") == "OK", 30));
		}

		public void Dispose()
		{
			// STOP comes first, so any recording has ended before the folder and the target file
			// are deleted.
			Send(_port, "STOP");
			_tuner.Dispose();
			_recording.Dispose();
			Directory.Delete(_recordFolder, true);
			File.Delete(_file);
		}

		[Fact]
		public void ServiceAnswersOnEveryPortUntilStopped()
		{
			int first = FreePort(), second = FreePort(), pid = 0;
			string lockFile = _file + ".lock";
			using (RegistryRestore settings = new RegistryRestore(LibraryTests.SettingsKey))
			try
			{
				// Only two of the four entries are numbers; the test expects a listener on exactly
				// those two ports and one converter process for each.
				settings.Set("Ports", string.Format("{0};;{1};x", first, second));
				// The lock file given with -l receives the service's process id, which is read
				// below once it parses.
				Process.Start("mono-service", string.Format("-d:{0} -l:{1} {0}/SageMCTuner.exe", Common.WorkingDirectory, lockFile)).WaitForExit();
				Assert.True(WaitFor(() => int.TryParse(File.ReadAllText(lockFile), out pid), 10));
				Assert.True(WaitFor(() => Send(first, "VERSION") == "1" && Send(second, "VERSION") == "1", 30));
				List<string> converters = Converters(pid);
				Assert.Equal(2, converters.Count);

				Process.Start("kill", pid.ToString()).WaitForExit();
				// After kill, each converter's stat must be gone or show the zombie state within
				// 15 seconds, and both ports must then refuse connections.
				Assert.True(WaitFor(() => converters.TrueForAll(stat => !IsRunning(stat)), 15));
				Assert.Throws<SocketException>(() => Send(first, "VERSION"));
				Assert.Throws<SocketException>(() => Send(second, "VERSION"));
			}
			finally
			{
				// Runs kill again if the process id was read, so a failed assertion doesn't leave
				// the service running.
				if (pid != 0)
					Process.Start("kill", pid.ToString()).WaitForExit();
			}
		}

		[Fact]
		public void ProtocolCommands()
		{
			Assert.Equal("1", Send(_port, "VERSION"));
			Assert.Equal(_port.ToString(), Send(_port, "PORT"));
			Assert.Equal("OK", Send(_port, "NOOP"));
			// An unknown command still gets OK.
			Assert.Equal("OK", Send(_port, "UNKNOWN"));

			// An empty line has no reply; a command may come in pieces, and more may follow on the same connection
			using (TcpClient client = new TcpClient("127.0.0.1", _port))
			{
				client.ReceiveTimeout = 10000;
				StreamReader reader = new StreamReader(client.GetStream());
				StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
				// The 300 ms pauses make the pieces arrive as separate reads; the blank line gets
				// no reply, so the first line read is the VERSION answer.
				foreach (string piece in new string[] { "\r\n", "VERS", "ION\r\n" })
				{
					writer.Write(piece);
					Thread.Sleep(300);
				}
				Assert.Equal("1", reader.ReadLine());
				writer.Write("PORT\r\n");
				Assert.Equal(_port.ToString(), reader.ReadLine());
			}
		}

		[Fact]
		public void StartRecordsIntoFile()
		{
			// The fields are separated by "|"; the assertion below shows that the second, 12, is
			// the channel written into the recording.
			Assert.Equal("OK", Send(_port, string.Format("START show|12|0|{0}|q", _file)));
			// GET_SIZE becomes nonzero once the converter has copied bytes of the growing
			// recording into _file.
			Assert.True(WaitFor(() => long.Parse(Send(_port, "GET_SIZE")) > 0, 10));
			Assert.Contains("channel 12 ", ReadAll(_file));
		}

		[Fact]
		public void SwitchRecordsMappedChannelIntoNewFile()
		{
			Assert.Equal("OK", Send(_port, string.Format("SWITCH 5|{0}", _file)));
			Assert.True(WaitFor(() => ReadAll(_file).Length > 0, 10));
			// The test expects channel 5 to reach Media Center as channel 105.
			Assert.Contains("channel 105 ", ReadAll(_file));
		}

		[Fact]
		public void GetFileSize()
		{
			File.WriteAllText(_file, "12345");
			Assert.Equal("5", Send(_port, "GET_FILE_SIZE " + _file));
			// A missing file reports "0" instead of an error.
			Assert.Equal("0", Send(_port, "GET_FILE_SIZE " + _file + ".missing"));
		}

		[Fact]
		public void StopEndsRecordingAndDeletesMediaCenterFile()
		{
			Assert.Equal("OK", Send(_port, string.Format("START show|12|0|{0}|q", _file)));
			// The Media Center file must already exist when START replies.
			Assert.NotEmpty(Directory.GetFiles(_recordFolder));
			Assert.Equal("OK", Send(_port, "STOP"));
			string size = Send(_port, "GET_SIZE");
			Thread.Sleep(500);
			// An unchanged size 500 ms after STOP shows that copying has ended.
			Assert.Equal(size, Send(_port, "GET_SIZE"));
			Assert.True(WaitFor(() => Directory.GetFiles(_recordFolder).Length == 0, 20));
		}

		[Fact]
		public void StartErrors()
		{
			// Too few fields gives "ERROR " plus a message, a blank channel gives a bare "ERROR",
			// and neither may leave a file in the record folder.
			Assert.StartsWith("ERROR ", Send(_port, "START show|12"));
			Assert.Equal("ERROR", Send(_port, string.Format("START show| |0|{0}|q", _file)));
			Assert.Empty(Directory.GetFiles(_recordFolder));
		}

		/// <summary>
		/// Opens one connection per command, sends the line with CRLF and returns the first reply
		/// line; with nothing listening the connect throws SocketException.
		/// </summary>
		public static string Send(int port, string line)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", port))
			{
				byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
				client.ReceiveTimeout = 60000;
				client.GetStream().Write(bytes, 0, bytes.Length);
				return new StreamReader(client.GetStream()).ReadLine();
			}
		}

		/// <summary>
		/// The condition is tried before the deadline check, so it always runs at least once;
		/// exceptions count as false, and with a 200 ms pause a 10 second wait makes about 50
		/// attempts.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (true)
			{
				try
				{
					if (condition())
						return true;
				}
				catch (Exception) { }
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(200);
			}
		}

		public static string ReadAll(string path)
		{
			// FileShare.ReadWrite lets this read a file that the converter still has open for
			// writing.
			using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		private static int FreePort()
		{
			// Port 0 lets the system choose a free port, which is released right away for the
			// tuner to bind.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// The SBEConvert processes that the service started: /proc/<pid>/stat of each
		private static List<string> Converters(int parent)
		{
			List<string> stats = new List<string>();
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				string stat = Path.Combine(dir, "stat");
				try
				{
					// A stat line looks like "812 (mono) S 790 ...". After the split at ')', the
					// second part split on spaces gives "", "S", "790", so index 2 is the parent
					// id. Errors from processes that vanish during the scan are ignored.
					if (File.ReadAllText(stat).Split(')')[1].Split(' ')[2] == parent.ToString() && File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("SBEConvert.exe"))
						stats.Add(stat);
				}
				catch (Exception) { }
			}
			return stats;
		}

		// Neither gone nor a zombie
		private static bool IsRunning(string stat)
		{
			// Index 1 of the same split is the state letter, and "Z" marks a zombie.
			return File.Exists(stat) && File.ReadAllText(stat).Split(')')[1].Split(' ')[1] != "Z";
		}
	}
}
