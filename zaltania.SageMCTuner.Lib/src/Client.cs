using System;

namespace zaltania.SageMCTuner.Lib
{
	/// <summary>
	/// Summary description for Client.
	/// </summary>
	public class Client : ISBEConvert, IDisposable
	{
		private ISBEConvert obj;
		private bool disposed;

		private string key;
		
		public Client(string key)
		{
			FileLogger.Log(FileLoggerLevel.Info, "Client Key: {0}", key);
			this.key = key;
		}
		
		private void GetChannel()
		{
			int tries = 0;
			
			while (obj == null)
			{
				try 
				{
					obj = (ISBEConvert) Activator.GetObject(typeof(ISBEConvert), string.Format("ipc://SBEConvertChannel{0}/SBEConvertObj.rem", key));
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
			
			return obj.LoadFile(sourcePath, targetPath);
		}

		public int Stop()
		{
			GetChannel();
			return obj.Stop();
		}

		public double GetPosition()
		{
			GetChannel();
			return obj.GetPosition();
		}

		public double GetDuration()
		{
			GetChannel();
			return obj.GetDuration();
		}

		public PlayState GetPlayState()
		{
			GetChannel();
			return obj.GetPlayState();
		}
		
		public void Close()
		{
			GetChannel();
			Dispose();
		}
		
		public long GetSize()
		{
			GetChannel();
			return obj.GetSize();
		}
		
		public bool IsAlive()
		{
			try
			{
				GetChannel();

				return obj.IsAlive();
			}
			catch(Exception e)
			{
				FileLogger.Log(FileLoggerLevel.Error, "IsAlive Error: {0}", e.Message);
				return false;
			}
		}

		#region IDisposable Members

		protected void Dispose(bool disposing)
		{
			if (disposing == true)
			{
				if (!disposed)
				{
					try
					{
						if (obj != null)
						{
							obj.Close();
						}
					}
					catch {}

					obj = null;
					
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
