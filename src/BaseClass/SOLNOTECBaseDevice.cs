/*
 * A device as the platform shows it to the controller: its identity and whether it is available.
 * A relay device adds an on state that setClose and setOpen ask the hardware to change.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseDevice
	{
		public String ID { get; set; }
		public String Name { get; set; }
		public String URL { get; set; }
		public String Manufacturer { get; set; }
		public String Model { get; set; }
		public String SerialNumber { get; set; }
		public Boolean isAvailable { get; set; }
	}

	public enum SOLNOTECMoveState
	{
		open,
		close
	}

	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public Action<String> onConsole;

		public int Number { get; set; }
		public Boolean isOn { get; set; }
		public Boolean supportsOn { get; set; } = true;
		public Boolean hasTransition { get; set; }
		public SOLNOTECMoveState state { get; set; }

		// close the relay (switch on)
		public virtual void setClose()
		{
		}

		// open the relay (switch off)
		public virtual void setOpen()
		{
		}
	}

	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
	}
}
