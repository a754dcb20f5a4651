// Stand-in for Windows Media Center's scheduling API (Microsoft.MediaCenter.TV.Scheduling), which
// only Media Center itself ships. It reads the click-to-record document and "records" by appending
// data that names the channel to a file in Media Center's record folder, until it is cancelled or
// the programme's duration ends.
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace Microsoft.MediaCenter.TV.Scheduling
{
	public enum ConflictResolutionPolicy
	{
		RejectNewRequest
	}

	public enum CreateScheduleRequestResult
	{
		Success,
		Redundant,
		Failed
	}

	public enum ScheduleEventState
	{
		Recording,
		Stopped
	}

	public class EventSchedule
	{
		public CreateScheduleRequestResult CreateScheduleRequest(XmlReader request, ConflictResolutionPolicy policy, string source, out ScheduleRequest result)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(request);
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("c", "urn:schemas-microsoft-com:ehome:clicktorecord");
			XmlElement record = (XmlElement) doc.SelectSingleNode("//c:programRecord", ns);
			XmlNode key = doc.SelectSingleNode("//c:programRecord/c:service/c:key", ns);
			int minutes;

			result = null;
			if (record == null || key == null || key.InnerText.Trim().Length == 0 || !int.TryParse(record.GetAttribute("programDuration"), out minutes) || minutes <= 0)
				return CreateScheduleRequestResult.Failed;

			result = new ScheduleRequest(new ScheduleEvent(key.InnerText, minutes));
			return CreateScheduleRequestResult.Success;
		}
	}

	public class ScheduleRequest
	{
		private ScheduleEvent _event;

		internal ScheduleRequest(ScheduleEvent ev)
		{
			_event = ev;
		}

		public ScheduleEvent[] GetScheduleEvents()
		{
			return new ScheduleEvent[] { _event };
		}

		public void Cancel()
		{
			_event.Cancel();
		}
	}

	public class ScheduleEvent
	{
		private string _channel;
		private string _fileName;
		private FileStream _file;
		private DateTime _end;
		private ManualResetEvent _cancelled = new ManualResetEvent(false);
		private volatile ScheduleEventState _state = ScheduleEventState.Recording;

		public ScheduleEventState State { get { return _state; } }

		internal ScheduleEvent(string channel, int minutes)
		{
			string folder = null;

			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Service\\Recording"))
			{
				if (key != null)
					folder = key.GetValue("RecordPath") as string;
			}

			_channel = channel;
			_end = DateTime.Now.AddMinutes(minutes);
			_fileName = Path.Combine(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, string.Format("{0}.wtv", Guid.NewGuid().ToString("N")));
			_file = new FileStream(_fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);

			Thread thread = new Thread(new ThreadStart(Record));
			thread.IsBackground = true;
			thread.Start();
		}

		private void Record()
		{
			using (_file)
			{
				while (!_cancelled.WaitOne(100) && DateTime.Now < _end)
				{
					byte[] data = Encoding.UTF8.GetBytes(string.Format("channel {0} {1:o}\n", _channel, DateTime.Now));

					_file.Write(data, 0, data.Length);
					_file.Flush();
				}
			}

			_state = ScheduleEventState.Stopped;
		}

		public object GetExtendedProperty(string name)
		{
			return name == "FileName" ? _fileName : null;
		}

		public void Cancel()
		{
			_cancelled.Set();
		}
	}
}
