/*
 * Process-wide asynchronous logger: static Log calls enqueue messages on a synchronized queue, and
 * one background thread writes them to a file named from the process name and id under
 * BaseSettings.DataPath. The ManualResetEvent wakes the writer when work arrives; the writer
 * closes the file whenever the queue drains and reopens it in append mode for the next message.
 * With the configured level None, no thread starts and Log discards everything.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace zaltania.SageMCTuner.Lib
{
	/// <summary>
	/// FileLogger class..
	/// </summary>
	public class FileLogger 
	{		
		private Queue _wrappedQueue;
		
		protected Queue _logMe;
		private Thread _logWriter;

		protected ManualResetEvent _mrLogWait;

		protected string _logName;

		protected FileLoggerLevel _logLevel;
		
		protected virtual string LogName 
		{
			get { return _logName; }
		}
		
		protected bool _processMessages = true;
		
		// Familiar singleton pattern
		protected FileLogger() 
		{
			_wrappedQueue = new Queue();
			_logMe = Queue.Synchronized(_wrappedQueue);
			_mrLogWait = new ManualResetEvent(true);
			
			BaseSettings appSetting = new BaseSettings();

			_logLevel = appSetting.LogLevel;
			
			if (_logLevel != FileLoggerLevel.None) 
			{
				using (System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess()) 
				{
					_logName = string.Format("{0}_{1}.log", p.ProcessName, p.Id);
				}

				_logWriter = new Thread(new ThreadStart(ProcessQueue));
				_logWriter.IsBackground = true;
			
				_logWriter.Start();
			}
		}
		
		#region Inner Classes
		
		private class LogMessage 
		{
			public string message;
			public FileLoggerLevel level;
			
			public LogMessage(FileLoggerLevel level, string message) 
			{
				this.message = message;
				this.level = level;
			}

			public override string ToString() 
			{
				return message;
			}
		}
		
		#endregion
		
		public static void Log(FileLoggerLevel level, string format, params object[] args) 
		{
			Log(level, string.Format(format, args));
		}
		
		public static void Log(FileLoggerLevel level, string message) 
		{
			// Holding SyncRoot here and in the writer makes enqueue plus Set atomic with the
			// writer's Count check plus Reset, so a message can't be queued between the writer
			// finding the queue empty and resetting the event.
			lock (_instance._logMe.SyncRoot) 
			{
				if (_instance._logLevel == FileLoggerLevel.None) 
					return;
			
				_instance._logMe.Enqueue(new LogMessage(level, message));
				_instance._mrLogWait.Set();
	        }
		}
		
		/// <summary>
		/// Polls every 100 ms until the queue is empty, which means the writer has dequeued every
		/// message, not necessarily that the last one is written.
		/// </summary>
		public static void Flush() 
		{
			while (true) 
			{
				Thread.Sleep(100);    
				
				lock (_instance._logMe.SyncRoot) 
				{
					if (_instance._logMe.Count == 0)
						break;
				} 

			}
		}
		
		/// <summary>
		/// Clears the loop flag and sets the event so a writer blocked in WaitOne wakes, leaves the
		/// loop and closes the file in finally; messages still queued are not written.
		/// </summary>
		public static void Stop() 
		{
			_instance._processMessages = false;
			_instance._mrLogWait.Set();
		}
		
		private void ProcessQueue() 
		{
			StreamWriter sw = null;
			
			try 
			{
				// The path is built once; each start of the writer appends a separator line before
				// any messages.
				string logPath = Path.Combine(BaseSettings.DataPath, LogName);

				sw = File.AppendText(logPath);
				
				sw.WriteLine("------------------------------------------------------------------------");

				while (_processMessages) 
				{
					LogMessage message = null;

					// Lock this to Dequeue the next message
					lock (_logMe.SyncRoot) 
					{
						if (_logMe.Count > 0) 
						{
							message = _logMe.Dequeue() as LogMessage;
						}
						else 
						{
							_mrLogWait.Reset();
						}
					}

					if (message != null) 
					{
						if (sw == null)
							sw = File.AppendText(logPath);
						
						// The level acts as a bit mask: a message is written only when all of its
						// bits are set in the configured level.
						if ((message.level & _logLevel) == message.level) 
						{
							sw.WriteLine("{0} : {1}", DateTime.Now, message);
						}
					} 
					else 
					{
						// Queue empty: the file is closed so it isn't held open while idle.
						if (sw != null) 
						{
							sw.Flush();
							sw.Dispose();
							sw = null;		
						}
					
						// Nothing in the queue right now, wait until more work is queued
						_mrLogWait.WaitOne();
					}
				}
			} 
#pragma warning disable 0168
			catch(Exception e) 
			{
				Console.WriteLine(e.Message);

				// The log can't be written: stop queueing, so the queue doesn't grow and Flush returns
				lock (_logMe.SyncRoot) 
				{
					_logLevel = FileLoggerLevel.None;
					_logMe.Clear();
				}
			}
#pragma warning restore
			finally 
			{
				if (sw != null) 
				{
					sw.Flush();
					sw.Dispose();
				}
			} 
			
		} 
		
		// Our singleton..
		protected static FileLogger _instance = new FileLogger();
	}
}
