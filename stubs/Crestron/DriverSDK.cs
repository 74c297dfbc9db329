/*
 * Host stand-in for the controller SDK's driver part (the controller is a host no registry
 * serves). It plays the host's plain part: the config store that setup fields are read from and
 * errors written to, the apply steps begin, link and end, and the devices a driver pairs.
 */
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK
{
	using Crestron.DeviceDrivers.SDK.EntityModel;

	public class DriverControllerCreationArgs
	{
		public DataDrivenConfigurationController Configuration { get; } = new DataDrivenConfigurationController();

		// Paired devices by id, and the host's view of pairing, updates and removal.
		public Dictionary<string, object> Devices { get; } = new Dictionary<string, object>();
		public Action<string, object> onPaired;
		public Action<string, object> onUpdated;
		public Action<string> onRemoved;
	}

	public class DriverImplementationResources
	{
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction { Begin, Link, End }

		// Setup field values by field name, and the setup errors by field name.
		public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
		public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();

		public Action<ApplyConfigurationAction, string> onApply;

		// Runs the apply steps in order; each step is told the step before it.
		public void Apply()
		{
			string past = string.Empty;
			foreach (ApplyConfigurationAction step in new[] { ApplyConfigurationAction.Begin, ApplyConfigurationAction.Link, ApplyConfigurationAction.End })
			{
				onApply?.Invoke(step, past);
				past = step.ToString();
			}
		}
	}
}
