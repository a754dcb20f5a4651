/*
 * Starts a separate converter process and returns a Client tied to it. A fresh GUID in 32 hex
 * digits without dashes is passed both as the process argument and as the Client key, so each
 * launch gets its own channel name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace zaltania.SageMCTuner.Lib
{
	/// <summary>
	/// Summary description for Common.
	/// </summary>
	public class Common
	{
		public static Client LaunchConvert(int port)
		{
			string key = System.Guid.NewGuid().ToString("N");

			FileLogger.Log(FileLoggerLevel.Verbose, "LaunchConvert: {0}", key);

			// Disposing the Process object releases only its handle; the started program keeps
			// running.
			using (Process process = new System.Diagnostics.Process())
			{
				process.StartInfo.Arguments = key;
				process.StartInfo.FileName = "SBEConvert.exe";
				process.StartInfo.WorkingDirectory = Common.WorkingDirectory;
				process.StartInfo.UseShellExecute = true;

				FileLogger.Log(FileLoggerLevel.Info, "WorkingDirectory: {0}", Common.WorkingDirectory);

				process.Start();
				FileLogger.Log(FileLoggerLevel.Verbose, "Post Start: {0}");
			}
			
			return new Client(key);
		}

		public static string WorkingDirectory 
		{
			// Folder of the executing assembly, used as the launched program's working directory.
			get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
		}
	}
}
