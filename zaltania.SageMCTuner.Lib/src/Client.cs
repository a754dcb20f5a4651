/*
 * Forwards each ISBEConvert call to a remote ISBEConvert object reached over .NET Remoting IPC, at
 * a channel name built from the constructor's key. Each interface call except Dispose first runs
 * GetChannel, which obtains the proxy once and keeps it in convertor; Dispose closes that proxy
 * and drops it.
 */
using System;

namespace zaltania.SageMCTuner.Lib
{
	/// <summary>
	/// Summary description for Client.
	/// </summary>
	public class Client : ISBEConvert, IDisposable
	{
		private ISBEConvert convertor;
		private bool disposed;

		private string key;
		
		public Client(string key)
		{
			FileLogger.Log(FileLoggerLevel.Info, "Client Key: {0}", key);
			this.key = key;
		}
		
		/// <summary>
		/// Loops while convertor is null: a thrown exception waits 100 ms and retries, and the
		/// sixth failure (tries already at 5) is rethrown.
		/// </summary>
		private void GetChannel()
		{
			int tries = 0;
			
			while (convertor == null)
			{
				try 
				{
					convertor = (ISBEConvert) Activator.GetObject(typeof(ISBEConvert), string.Format("ipc://SBEConvertChannel{0}/SBEConvertObj.rem", key));
				} 
				catch(Exception e) 
				{
					if (tries == 5)
						throw e;

					tries++;

					System.Threading.Thread.Sleep(100);
				}
			}
		}
		
		public int LoadFile(string sourcePath, string targetPath)
		{
			GetChannel();
			
			return convertor.LoadFile(sourcePath, targetPath);
		}

		public int Stop()
		{
			GetChannel();
			return convertor.Stop();
		}

		public double GetPosition()
		{
			GetChannel();
			return convertor.GetPosition();
		}

		public double GetDuration()
		{
			GetChannel();
			return convertor.GetDuration();
		}

		public PlayState GetPlayState()
		{
			GetChannel();
			return convertor.GetPlayState();
		}
		
		public void Close()
		{
			GetChannel();
			Dispose();
		}
		
		public long GetSize()
		{
			GetChannel();
			return convertor.GetSize();
		}
		
		/// <summary>
		/// Turns any failure, including one while getting the channel, into false after logging it,
		/// so callers can poll without handling exceptions.
		/// </summary>
		public bool IsAlive()
		{
			try
			{
				GetChannel();

				return convertor.IsAlive();
			}
			catch(Exception e)
			{
				FileLogger.Log(FileLoggerLevel.Error, "IsAlive Error: {0}", e.Message);
				return false;
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Runs its body once; a failure in the remote Close is swallowed so convertor is still
		/// cleared and disposed still set.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (disposing == true)
			{
				if (!disposed)
				{
					try
					{
						if (convertor != null)
						{
							convertor.Close();
						}
					}
					catch {}

					convertor = null;
					
					disposed = true;
				}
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
