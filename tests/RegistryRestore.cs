/*
 * A snapshot of every value under one HKLM key is taken on construction; Set writes through to the
 * key, and Dispose deletes values that weren't in the snapshot and writes each snapshot value
 * back, so a test can change settings in a using block.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace zaltania.SageMCTuner.Tests
{
	// Puts the values of a key under HKLM back as they were
	public class RegistryRestore : IDisposable
	{
		private string _keyName;
		private Dictionary<string, object> _values = new Dictionary<string, object>();

		public RegistryRestore(string keyName)
		{
			_keyName = keyName;
			// CreateSubKey makes the key if it's missing, so a missing key gives an empty
			// snapshot.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
				foreach (string name in key.GetValueNames())
					_values[name] = key.GetValue(name);
		}

		public void Set(string name, object value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_keyName))
				key.SetValue(name, value);
		}

		public void Dispose()
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_keyName))
			{
				// Values added since the snapshot are removed, such as MaxWait when the key had
				// none before.
				foreach (string name in key.GetValueNames())
					if (!_values.ContainsKey(name))
						key.DeleteValue(name);
				// The key itself stays even if the constructor created it.
				foreach (KeyValuePair<string, object> value in _values)
					key.SetValue(value.Key, value.Value);
			}
		}
	}
}
