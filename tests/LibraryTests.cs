using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using Xunit;
using zaltania.SageMCTuner.Lib;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace zaltania.SageMCTuner.Tests
{
	public class LibraryTests
	{
		// Where BaseSettings.Load reads in this process
		public const string SettingsKey = "SOFTWARE\\Wow6432Node\\zaltania\\SageMCTuner";

		[Fact]
		public void SettingsLoadDefaultsAndRegistryOverrides()
		{
			// These defaults are read from a fresh instance, so they hold only while the key has
			// no Handicap, PublishGraph or LogLevel value, since the constructor loads from the
			// registry, as the MaxWait check below shows.
			BaseSettings defaults = new BaseSettings();
			Assert.Equal(5, defaults.Handicap);
			Assert.False(defaults.PublishGraph);
			Assert.Equal(FileLoggerLevel.Error | FileLoggerLevel.Important, defaults.LogLevel);

			// Disposing puts the key back as it was, so the MaxWait and Ports values written here
			// don't reach other tests.
			using (RegistryRestore settings = new RegistryRestore(SettingsKey))
			{
				settings.Set("MaxWait", 45);
				BaseSettings loaded = new BaseSettings();
				Assert.Equal(45, loaded.MaxWait);
				// ToString renders each setting as "name = value".
				Assert.Contains("MaxWait = 45", loaded.ToString());

				loaded.Ports = "7001;7002";
				loaded.Save();
				// A fresh instance reading the value back proves that Save wrote it to the
				// registry.
				Assert.Equal("7001;7002", new BaseSettings().Ports);
			}
		}

		[Fact]
		public void LogWritesEnabledLevelsOnly()
		{
			string marker = Guid.NewGuid().ToString("N");
			string logPath;
			// The log file is named after the process, for example "mono_4321.log" under DataPath,
			// and the random marker keeps lines from earlier runs from matching.
			using (Process p = Process.GetCurrentProcess())
				logPath = Path.Combine(BaseSettings.DataPath, string.Format("{0}_{1}.log", p.ProcessName, p.Id));

			FileLogger.Log(FileLoggerLevel.Verbose, "verbose {0}", marker);
			FileLogger.Log(FileLoggerLevel.Info, "info {0}", marker);

			// The line may reach the file only later, so WaitFor polls for up to 10 seconds. The
			// test expects Info to be enabled and Verbose not.
			Assert.True(TunerTests.WaitFor(() => TunerTests.ReadAll(logPath).Contains("info " + marker), 10));
			// This runs only once the later info line is in the file, so a verbose line written in
			// order would already be there.
			Assert.DoesNotContain("verbose " + marker, TunerTests.ReadAll(logPath));

			FileLogger logger = new MissingFolderLogger();
			// The first Swap installs the broken logger and hands the previous one back in logger;
			// the second Swap in finally puts it back even if an assertion fails.
			MissingFolderLogger.Swap(ref logger);
			try
			{
				FileLogger.Log(FileLoggerLevel.Error, "lost");
				// Flush must return within 5 seconds even though the Error line can't be written,
				// instead of blocking the test.
				Assert.True(System.Threading.Tasks.Task.Run(() => FileLogger.Flush()).Wait(5000));
			}
			finally
			{
				MissingFolderLogger.Swap(ref logger);
			}
		}

		// A logger whose file can't be opened, as its folder is missing
		private class MissingFolderLogger : FileLogger
		{
			/// <summary>
			/// A fresh random relative folder on every read, so the path's folder does not exist.
			/// </summary>
			protected override string LogName { get { return Path.Combine(Guid.NewGuid().ToString("N"), "x.log"); } }

			/// <summary>
			/// Exchanges the given logger with the current one through the ref argument.
			/// </summary>
			public static void Swap(ref FileLogger logger)
			{
				FileLogger current = _instance;
				_instance = logger;
				logger = current;
			}
		}

		[Fact]
		public void FileHelpersRoundTrip()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			List<string> data = new List<string> { "a", "b" };

			BaseSettings.SerializeXml(Path.Combine(folder, "x.xml"), data);
			Assert.Equal(data, (List<string>) BaseSettings.DeserializeXml(Path.Combine(folder, "x.xml"), typeof(List<string>)));
			BaseSettings.Serialize(Path.Combine(folder, "x.bin"), data);
			Assert.Equal(data, (List<string>) BaseSettings.Deserialize(Path.Combine(folder, "x.bin")));
			// A missing file gives null, not an exception.
			Assert.Null(BaseSettings.Deserialize(Path.Combine(folder, "missing.bin")));
			Assert.Equal("text", BaseSettings.GetStringFromStream(new MemoryStream(Encoding.UTF8.GetBytes("text"))));
			Directory.Delete(folder, true);
		}

		[Fact]
		public void ObfuscateRoundTrips()
		{
			string hidden = BaseSettings.Obfuscate("secret");
			Assert.NotEqual("secret", hidden);
			Assert.Equal("secret", BaseSettings.DeObfuscate(hidden));
			// Encrypt and Decrypt must invert each other with the same key and flag.
			Assert.Equal("secret", BaseSettings.Decrypt(BaseSettings.Encrypt("secret", "0123456789abcdef01234567", false), "0123456789abcdef01234567", false));
		}

		[Fact]
		public void CreateDirectoryAndAccountName()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			BaseSettings.CreateDirectory(folder);
			Assert.True(Directory.Exists(folder));
			Directory.Delete(folder);
			// The world SID must resolve to the account name "Everyone".
			Assert.Equal("Everyone", BaseSettings.GetNTAccountName(WellKnownSidType.WorldSid));
		}
	}
}
