/*
 * A native power controller: a container of power banks, each bank switching its loads on, off,
 * toggling them or cycling their power through the bank's callbacks.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECPowerControllerDevice : SOLNOTECBaseDevice
	{
		/// <summary>
		/// Capabilities is get-only and set by an initializer. The instance is never null and is
		/// never replaced, though its contents can change.
		/// </summary>
		public SOLNOTECPowerControllerCapabilities Capabilities { get; } = new SOLNOTECPowerControllerCapabilities();
	}

	public class SOLNOTECPowerControllerCapabilities
	{
		public SOLNOTECPowerBankContainer powerBankContainer { get; } = new SOLNOTECPowerBankContainer();
	}

	public class SOLNOTECPowerBankContainer
	{
		public Boolean hasPowerOnSequence { get; set; }
		public Boolean hasSetPowerOnSequence { get; set; }
		/// <summary>
		/// The list order does not identify a bank; callers match a bank by
		/// deviceComponentLabel.number.
		/// </summary>
		public List<SOLNOTECPowerBankDevice> banks { get; } = new List<SOLNOTECPowerBankDevice>();
	}

	public class SOLNOTECPowerBankDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECPowerBankCapabilities Capabilities { get; } = new SOLNOTECPowerBankCapabilities();
	}

	public class SOLNOTECPowerBankCapabilities
	{
		public SOLNOTECPowerBank powerBank { get; } = new SOLNOTECPowerBank();
		public SOLNOTECDeviceComponentLabel deviceComponentLabel { get; } = new SOLNOTECDeviceComponentLabel();
	}

	public class SOLNOTECDeviceComponentLabel
	{
		/// <summary>
		/// This number is what the outlet commands look a bank up by. The text is what the state
		/// report prints for the bank.
		/// </summary>
		public int number { get; set; }
		public String text { get; set; }
	}

	public enum SOLNOTECPowerBankControlMode
	{
		FullControl
	}

	public class SOLNOTECRange
	{
		public double min { get; set; }
		public double max { get; set; }
		public double step { get; set; }
	}

	public class SOLNOTECPowerBank
	{
		public Boolean isOn { get; set; }
		public int numberOfLoads { get; set; }
		public SOLNOTECPowerBankControlMode controlMode { get; set; }
		public Boolean hasSetControlMode { get; set; }
		public double cyclePowerDelay { get; set; }
		/// <summary>
		/// This property has no initializer, so it is null until something assigns it, unlike the
		/// get-only members.
		/// </summary>
		public SOLNOTECRange cyclePowerDelayRange { get; set; }
		/// <summary>
		/// Each callback is null until the driver sets it. A caller that finds it null treats the
		/// command as unknown.
		/// </summary>
		public Action onOn;
		public Action onOff;
		public Action onToggle;
		public Action onCyclePower;
	}
}
