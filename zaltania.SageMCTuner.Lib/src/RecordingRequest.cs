/*
 * Holds a recording's channel, target file name and duration; Title is derived from the file name,
 * e.g. C:\tv\News.mpg gives News. The string overload parses the duration with Convert.ToInt64, so
 * a non-numeric value throws FormatException.
 */
using System;
using System.IO;

namespace zaltania.SageMCTuner.Lib
{
	/// <summary>
	/// Summary description for RecordingRequest.
	/// </summary>
	public class RecordingRequest
	{
		private string _channel = string.Empty;
		private string _title = string.Empty;
		private string _fileName = string.Empty;
		private long _duration;

		public string Channel { get { return _channel; } }
		public string Title { get { return _title; } }
		public long Duration { get { return _duration; } }
		public string FileName { get { return _fileName; } }
		
		public RecordingRequest(string channel, string filename, long duration) 
		{
			_channel = channel;
			_fileName = filename;
			_title = Path.GetFileNameWithoutExtension(filename);
			_duration = duration;
		}

		public RecordingRequest(string channel, string filename, string duration) : this(channel, filename, Convert.ToInt64(duration)) {}
	}
}
