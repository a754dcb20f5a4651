/*
 * Attribute for a property, allowed once per property and not inherited, that only stores an
 * AlwaysSave flag and a default value given to its constructor.
 */
using System;

namespace zaltania.SageMCTuner.Lib
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple=false, Inherited=false)]
	public class SaveInRegistry : Attribute 
	{
		private bool _alwaysSave = false;
		private object _defaultValue;

		public bool AlwaysSave { get { return _alwaysSave; } }
		public object DefaultValue { get { return _defaultValue; } }

		public SaveInRegistry(bool AlwaysSave, object DefaultValue) 
		{
			_alwaysSave = AlwaysSave;
			_defaultValue = DefaultValue;
		}
	}	
}
