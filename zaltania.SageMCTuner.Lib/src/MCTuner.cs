/*
 * Serves a line-based TCP text protocol on a given port: Start launches the converter process
 * through Common.LaunchConvert and runs AcceptConnections on a background thread, which serves one
 * connection at a time. Each received command ending in CRLF goes to ProcessMessage, and its reply
 * is sent back with CRLF. START and SWITCH stop any current recording, schedule a Media Center
 * recording, wait for its file name and have the converter load it into the target path; STOP
 * cancels the recording, stops the converter and queues deletion of the recorded file.
 * _recordingRequest and _sbeRecordingPath carry the current recording between these steps.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Remoting;
using System.IO;

using Microsoft.MediaCenter.TV.Scheduling;

namespace zaltania.SageMCTuner.Lib
{
	/// <summary>
	/// SBE Convert land!
	/// </summary>
	public class MCTuner : IDisposable
	{
		/// <summary>
		/// Largest chunk handed to one Socket.Send call; the receive buffer is one byte larger.
		/// </summary>
		private const int PACKET_SIZE = 5012;
		
		private Thread _thread;

		private int _port;
		private bool _disposed;

		private ISBEConvert convertor;
		
		private ScheduleRequest _recordingRequest;
			
		/// <summary>
		/// convertor is set here, and the private Start(RecordingRequest) uses it without a null
		/// check, so this must run before any START or SWITCH command.
		/// </summary>
		public void Start(int port)
		{
			FileLogger.Log(FileLoggerLevel.Verbose, "MCTuner port: {0}", port);

			FileLogger.Log(FileLoggerLevel.Verbose, sett.ToString());

			_port = port;
			
			convertor = Common.LaunchConvert(_port);
			
			_thread = new Thread(new ThreadStart(AcceptConnections));
			_thread.IsBackground = true;
			_thread.Start();
			
			FileLogger.Log(FileLoggerLevel.Verbose, "MCTuner done start");
		} 
		
		/// <summary>
		/// Appends CRLF, encodes as UTF-8 and sends in chunks of at most PACKET_SIZE bytes, e.g.
		/// 12000 bytes go out as 5012, 5012 and 1976. A null socket or empty data sends nothing,
		/// and send failures are only logged.
		/// </summary>
		private void Send(string data, Socket socket) 
		{
			try 
			{
				FileLogger.Log(FileLoggerLevel.Info, "MCTuner Send: {0}", data);
				
				if (socket != null && !string.IsNullOrEmpty(data)) 
				{
					byte [] sendBytes = Encoding.UTF8.GetBytes(string.Format("{0}\r\n", data));

					List<byte> list = new List<byte>(sendBytes);

					while (list.Count > 0)
					{
						if (list.Count > PACKET_SIZE)
						{
							socket.Send(list.GetRange(0, PACKET_SIZE).ToArray());
							list.RemoveRange(0, PACKET_SIZE);
						}
						else 
						{
							socket.Send(list.ToArray());
							list.Clear();
						}
					}
				}
			}
			catch(Exception e) 
			{
				FileLogger.Log(FileLoggerLevel.Error, "Exception encountered: Server.Send");
				FileLogger.Log(FileLoggerLevel.Error, e.ToString());
			}
		}
		
		/// <summary>
		/// Blocking accept loop: a connection is read until the peer closes it (Receive returns 0)
		/// before the next Accept, so another client waits in the backlog of 10. _listen is only
		/// checked between connections.
		/// </summary>
		private void AcceptConnections()
		{
			FileLogger.Log(FileLoggerLevel.Verbose, "AcceptConnections");

			using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				try 
				{
					IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, _port);

					FileLogger.Log(FileLoggerLevel.Info, "Port: {0}", _port);

					listener.Bind(ipEndPoint);
					listener.Listen(10);

					while (_listen)
					{	
						FileLogger.Log(FileLoggerLevel.Verbose, "Before Accept");

						Socket workerSocket = listener.Accept();

						FileLogger.Log(FileLoggerLevel.Verbose, "After Accept");
						
						byte [] recvBytes = new byte[PACKET_SIZE + 1];
						int bytesRead = 0;

						try
						{
							StringBuilder builder = new StringBuilder();

							do
							{
								bytesRead = workerSocket.Receive(recvBytes, recvBytes.Length, SocketFlags.None);

								FileLogger.Log(FileLoggerLevel.Info, "Bytes Received: {0}", bytesRead);

								builder.Append(Encoding.UTF8.GetString(recvBytes, 0, bytesRead));

								string data = builder.ToString();

								// Needs more than two characters, so a bare CRLF is kept in the
								// buffer and later trimmed off the front of the next command.
								if (!string.IsNullOrEmpty(data) && data.Length > 2 && data.Substring(data.Length - 2) == "\r\n")
								{
									// Process the received command, and send a response
									Send(ProcessMessage(data.Trim()), workerSocket);

									builder = new StringBuilder();
								}
							}
							while (bytesRead > 0);

							workerSocket.Shutdown(SocketShutdown.Both);
							workerSocket.Disconnect(true);
						}
#pragma warning disable 0168
						catch(Exception e)
						{
							FileLogger.Log(FileLoggerLevel.Error, "Socket Error: {0}", e.Message);

							workerSocket.Close();
						}
#pragma warning restore
					}
				}
				catch(Exception e)
				{
					FileLogger.Log(FileLoggerLevel.Error, "AcceptConnections error: {0}", e.Message);

					// Bind, listen or accept failures are logged and rethrown, ending the listener
					// thread.
					throw;
				}
			}
		}
		
		/// <summary>
		/// Schedules the recording, then polls every 100 ms for the FileName extended property of
		/// the request's schedule events until a non-empty path appears or sett.MaxWait seconds
		/// pass; in each pass the last event read wins. Returns an empty string on timeout or when
		/// the result is neither Success nor Redundant.
		/// </summary>
		private string StartMCRecording(RecordingRequest request) 
		{
			CreateScheduleRequestResult recordingRequestResult = MCRecording.Instance.CreateScheduleRequest(request, out _recordingRequest);

			FileLogger.Log(FileLoggerLevel.Info, "Recording Request Result: {0}", Enum.GetName(typeof(CreateScheduleRequestResult), recordingRequestResult));

			if (recordingRequestResult == CreateScheduleRequestResult.Success ||
				recordingRequestResult == CreateScheduleRequestResult.Redundant) 
			{
				_sbeRecordingPath = string.Empty;
				
				DateTime startTime = DateTime.Now;

				while (string.IsNullOrEmpty(_sbeRecordingPath)) 
				{
					Thread.Sleep(100);
				
					foreach (ScheduleEvent ev in _recordingRequest.GetScheduleEvents()) 
					{
						FileLogger.Log(FileLoggerLevel.Info, "ScheduleEvent State: {0}", ev.State);
					
						_sbeRecordingPath = Convert.ToString(ev.GetExtendedProperty("FileName"));
					}
					
					if (startTime.AddSeconds(sett.MaxWait) < DateTime.Now) 
					{
						FileLogger.Log(FileLoggerLevel.Error, "Recording error: timeout");
						return "";
					}
				}
			
				return _sbeRecordingPath;
			}

			FileLogger.Log(FileLoggerLevel.Error, "Recording could not be created");
			
			return "";
		}
		
		/// <summary>
		/// Runs on the thread pool. Waits 10 s before deleting so the converter can release the
		/// file; a failed delete requeues itself, waiting another 10 s each time, until it succeeds
		/// or the file no longer exists.
		/// </summary>
		private void DeleteFile(object objFile) 
		{
			string file = objFile.ToString();

			FileLogger.Log(FileLoggerLevel.Verbose, "DeleteFile: {0} - {1}", file, sett.DeleteFile);
			
			if (sett.DeleteFile && File.Exists(file))
			{
				// Purposely allow the ISBEConvert object to be destroyed
				Thread.Sleep(10000);

				try 
				{
					FileLogger.Log(FileLoggerLevel.Info, "Try Delete: {0}", file);
					File.Delete(file);
					FileLogger.Log(FileLoggerLevel.Info, "Deleted: {0}", file);
				}
				catch(Exception e)
				{
					FileLogger.Log(FileLoggerLevel.Error, "Error Delete: {0} : {1}", file, e.Message);
					
					ThreadPool.QueueUserWorkItem(DeleteFile, objFile);
				}
			}
		}
		
		/// <summary>
		/// With sett.ReplacePath set, only the file name is kept and put under that folder, e.g.
		/// ReplacePath D:\tv with \\host\share\show.mpg gives D:\tv\show.mpg.
		/// </summary>
		private string ReplacePath(string messagePath)
		{
			if (!string.IsNullOrEmpty(sett.ReplacePath))
			{
				return Path.Combine(sett.ReplacePath, Path.GetFileName(messagePath));
			}
			
			return messagePath;
		}
		
		/// <summary>
		/// Cancels the request and each of its events, then queues deletion of the current path
		/// before clearing the field; the converter is stopped whether or not a recording existed.
		/// </summary>
		private void Stop() 
		{
			if (_recordingRequest != null) 
			{
				FileLogger.Log(FileLoggerLevel.Verbose, "Cancel recording request");

				_recordingRequest.Cancel();
			
				foreach (ScheduleEvent ev in _recordingRequest.GetScheduleEvents()) 
				{
					FileLogger.Log(FileLoggerLevel.Info, "Cancel ScheduleEvent: {0}", ev.State);
					ev.Cancel();
				}

				_recordingRequest = null;
			
				FileLogger.Log(FileLoggerLevel.Info, "Queue DeleteFile: {0}", _sbeRecordingPath);
			
				ThreadPool.QueueUserWorkItem(DeleteFile, _sbeRecordingPath);
			
				_sbeRecordingPath = string.Empty;
			}
			else
				FileLogger.Log(FileLoggerLevel.Verbose, "Recording request is null in Stop");

			if (convertor != null)
			{
				convertor.Stop();
			}
		}
		
		/// <summary>
		/// The previous recording and converter are stopped before the new one is scheduled;
		/// success means LoadFile returned zero or more.
		/// </summary>
		private bool Start(RecordingRequest request)
		{
			Stop();
			
			string recordPath = StartMCRecording(request);
			
			if (string.IsNullOrEmpty(recordPath))
			{
				FileLogger.Log(FileLoggerLevel.Error, "No file!");
				return false;
			}

			FileLogger.Log(FileLoggerLevel.Info, "Got a file path: {0}", recordPath);

			if (convertor.LoadFile(recordPath, request.FileName) > -1)
				return true;

			return false;
		}

		private string ProcessMessage(string message)
		{
			string responseString = "OK";
			string command;
			string[] args;

			FileLogger.Log(FileLoggerLevel.Verbose, "ProcessMessage: {0}", message);

			try
			{
				if (!string.IsNullOrEmpty(message))
				{
					// The command is the first space-separated word; the rest, split on |, gives
					// the arguments with empty parts dropped, so an empty field shifts later ones
					// down. E.g. START a|5|b|x.mpg gives args[1] 5 as channel and args[3] x.mpg as
					// file.
					command = message.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries)[0];

					string argumentString = message.Replace(command, "").Trim();

					args = argumentString.Split(new char[] {'|'}, StringSplitOptions.RemoveEmptyEntries);

					switch(command)
					{
						case "STOP":
							{
								Stop();
							}
							break;
						case "START":
							{
								if (command.Length < 1) 
								{
									responseString = "ERROR";
									break;
								}

								// The recording length comes from sett.RecordMin, not from the
								// command.
								RecordingRequest startReq = new RecordingRequest(args[1], ReplacePath(args[3]), sett.RecordMin);

								if (! Start(startReq))
								{
									responseString = "ERROR";
								}
							}
							break;
						case "SWITCH":
							{
								if (command.Length < 1) 
								{
									responseString = "ERROR";
									break;
								}
								
								RecordingRequest switchReq = new RecordingRequest(args[0], ReplacePath(args[1]), sett.RecordMin);
								if (! Start(switchReq))
								{
									responseString = "ERROR";
								}
							}
							break;
						case "GET_SIZE":
							{
								// With no converter the reply stays OK.
								if (convertor != null) 
								{
									responseString = convertor.GetSize().ToString();
								}
							}
							break;
						case "NOOP":
							{
								if (convertor != null) 
								{
									if (! convertor.IsAlive())
									{
										responseString = "ERROR";
									}
								}
								else 
									responseString = "ERROR";
							}
							break;
						case "GET_FILE_SIZE":
							{
								// A missing argument value or missing file replies 0.
								if (!string.IsNullOrEmpty(args[0]) && File.Exists(ReplacePath(args[0])))
								{
									FileInfo fi = new FileInfo(ReplacePath(args[0]));

									responseString = fi.Length.ToString();
								}
								else
								{
									responseString = "0";
								}
							}
							break;
						case "VERSION":
							responseString = "1"; // Protocol version 1
							break;
						case "PORT":
							responseString = _port.ToString();
							break;
						// Unknown commands get the reply OK.
						default:
							break;
					}
				}
				else 
				{
					// An empty message gives an empty reply, which Send does not transmit.
					responseString = string.Empty;
				}
			}
			catch(Exception e) 
			{
				// Any exception, such as too few arguments, becomes the reply ERROR followed by
				// its message.
				responseString = string.Format("ERROR {0}", e.Message);
			}
			
			return responseString;
		}
		
		/// <summary>
		/// Listener built on BeginAccept: threadEvent is reset, one accept is begun, and the loop
		/// waits until the callback sets the event as soon as a connection arrives, so the next
		/// accept is posted while the previous connection is still served on the callback thread.
		/// </summary>
		private void AcceptConnectionsAsync() 
		{
			Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			try 
			{
				IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, _port);
				
				listener.Bind(ipEndPoint);
				listener.Listen(10);
				
				while(_listen) 
				{
					threadEvent.Reset();
					listener.BeginAccept(new AsyncCallback(BeginSocketConversation), listener);

					threadEvent.WaitOne();
					
					FileLogger.Log(FileLoggerLevel.Verbose, "Connection received");
				}
			}
			catch(Exception e) 
			{
				FileLogger.Log(FileLoggerLevel.Error, "AcceptConnections error: {0}", e.Message);

				throw;
			}
		}
		
		/// <summary>
		/// Sets threadEvent first so the accept loop can continue, then reads the connection like
		/// AcceptConnections; connections served this way can run at the same time and share the
		/// recording state.
		/// </summary>
		private void BeginSocketConversation(IAsyncResult ar)
		{
			threadEvent.Set();

			Socket listener = (Socket)ar.AsyncState;
			Socket workerSocket = listener.EndAccept(ar);
								
			bool isFinished = false;
			
			 byte [] recvBytes = new byte[PACKET_SIZE + 1];
			int bytesRead = 0;

			try
			{
				StringBuilder builder = new StringBuilder();

				do
				{
					bytesRead = workerSocket.Receive(recvBytes, recvBytes.Length, SocketFlags.None);

					FileLogger.Log(FileLoggerLevel.Info, "Bytes Received: {0}", bytesRead);

					isFinished = bytesRead == 0;

					builder.Append(Encoding.UTF8.GetString(recvBytes, 0, bytesRead));

					string data = builder.ToString();

					if (!string.IsNullOrEmpty(data) && data.Length > 2 && data.Substring(data.Length - 2) == "\r\n")
					{
						// Process the received command, and send a response
						Send(ProcessMessage(data.Trim()), workerSocket);

						builder = new StringBuilder();
					}
				}
				while (!isFinished);

				workerSocket.Shutdown(SocketShutdown.Both);
				workerSocket.Disconnect(true);
			}
#pragma warning disable 0168
			catch(Exception e)
			{
				FileLogger.Log(FileLoggerLevel.Error, "Socket Error: {0}", e.Message);

				workerSocket.Close();
			}
#pragma warning restore
		}
		
		/// <summary>
		/// Cleared by Dispose; both accept loops check it only between iterations.
		/// </summary>
		private bool _listen = true;

		private ManualResetEvent threadEvent = new ManualResetEvent(false);

		private string _sbeRecordingPath = string.Empty;
		
		/// <summary>
		/// Settings read once per tuner; MaxWait, DeleteFile, ReplacePath and RecordMin come from
		/// here.
		/// </summary>
		private BaseSettings sett = new BaseSettings();
		
		#region IDisposable Members

		/// <summary>
		/// Clears _listen, closes the converter, and sets then closes threadEvent so an accept loop
		/// waiting on it wakes.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			_listen = false;

			if (disposing == true)
			{
				if (!_disposed)
				{
					if (convertor != null)
					{
						convertor.Close();
					}

					if (threadEvent != null) 
					{
						threadEvent.Set();
						threadEvent.Close();
					}
				}

				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

	}
}
