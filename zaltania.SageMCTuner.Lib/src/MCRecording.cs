/*
 * Singleton that turns a RecordingRequest into a Media Center click-to-record XML document and
 * submits it to EventSchedule, returning the scheduler's result and passing the created
 * ScheduleRequest back through the out parameter. The constructor optionally loads channelMap.xml
 * from BaseSettings.BinPath to translate channel names; any failure there is only logged.
 */
using System;
using System.Text;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;

using Microsoft.MediaCenter.TV.Scheduling;

namespace zaltania.SageMCTuner.Lib
{
	/// <summary>
	/// MediaCenter Recording methods.
	/// </summary>
	public class MCRecording
	{
		private EventSchedule _scheduler;
		private XmlDocument xdoc;

		// Singleton pattern
		private MCRecording() 
		{
			try 
			{
				_scheduler = new EventSchedule();
				string channelMapPath = Path.Combine(BaseSettings.BinPath, "channelMap.xml");

				if (File.Exists(channelMapPath)) 
				{
					xdoc = new XmlDocument();
					xdoc.Load(channelMapPath);
				}
			} 
			catch (Exception e) 
			{
				FileLogger.Log(FileLoggerLevel.Error, "MCRecording Error: {0}", e.ToString());
			}
		}
		
		public static MCRecording Instance 
		{
			get { return _instance; }
		}
		
		public CreateScheduleRequestResult CreateScheduleRequest(RecordingRequest request, out ScheduleRequest result) 
		{
			// The default policy rejects a new request that conflicts with existing ones.
			return CreateScheduleRequest(request, ConflictResolutionPolicy.RejectNewRequest, out result);
		}
		
		public CreateScheduleRequestResult CreateScheduleRequest(RecordingRequest request, ConflictResolutionPolicy conflictPolicy, out ScheduleRequest result) 
		{
			StringBuilder body = new StringBuilder();
			string channelId = request.Channel;
			string mapTo = "mappedChannelNumber";

			if (xdoc != null) 
			{
				// Looks for a map element under root whose sageChannel equals the requested
				// channel, e.g. sageChannel 5 with mcChannel ABC turns channel 5 into ABC; without
				// a match or an mcChannel attribute the channel is used as given.
				XmlNode selected = xdoc.DocumentElement.SelectSingleNode(string.Format("/root/map[@sageChannel = '{0}']", request.Channel));

				if (selected != null) 
				{
					if (selected.Attributes["mcChannel"] != null)
						channelId = selected.Attributes["mcChannel"].Value;
				}
			}

			// Description and channel text pass through SecurityElement.Escape so characters such
			// as < or & keep the XML well formed; the description is the target file name without
			// extension.
			body.AppendFormat("<?xml version=\"1.0\" encoding=\"utf-8\" ?><clickToRecord xmlns=\"urn:schemas-microsoft-com:ehome:clicktorecord\"><body><metadata><description>SMT: {0}</description></metadata>", SecurityElement.Escape(Path.GetFileNameWithoutExtension(request.FileName)));
			body.AppendFormat("<programRecord programDuration=\"{0}\" isRecurring=\"false\">", request.Duration);
			
			// The pattern is unanchored, so any channel text containing a digit, such as 7 or 7-1,
			// is keyed by mapped channel number; only text with no digit at all is keyed by
			// callsign.
			if (!Regex.IsMatch(channelId, @"\d+(-\d+)?"))
				mapTo = "callsign";

			body.AppendFormat("<service><key field=\"urn:schemas-microsoft-com:ehome:epg:service#{0}\">{1}</key></service>", mapTo, SecurityElement.Escape(channelId));

			// The airing is identified by the current UTC time written with an explicit +00:00
			// offset.
			DateTime time = DateTime.Now.ToUniversalTime();
			
			body.AppendFormat("<airing><key field=\"urn:schemas-microsoft-com:ehome:epg:airing#starttime\">{0}</key></airing>", string.Format("{0}+00:00", time.ToString("yyyy-MM-ddTHH:mm:ss")));
			body.Append("</programRecord></body></clickToRecord>");

			FileLogger.Log(FileLoggerLevel.Verbose, "------------------------- C2R ------------------");
			FileLogger.Log(FileLoggerLevel.Verbose, body.ToString());
			FileLogger.Log(FileLoggerLevel.Verbose, "------------------------- C2R ------------------");
			
			CreateScheduleRequestResult retVal;
			
			// The built string is parsed back through an XmlReader because that is the form the
			// scheduler call takes.
			using (StringReader sr = new StringReader(body.ToString()))
			using (XmlReader reader = new XmlTextReader(sr))
			{
				retVal = _scheduler.CreateScheduleRequest(reader, conflictPolicy, "SageMCTuner", out result);
			}
			
			return retVal;
		}
		
		private static readonly MCRecording _instance = new MCRecording();
	}
}
