/*
 * The callbacks and shared state of a device driver: console and error reports, link events and
 * the devices it adds and updates.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<String> onConsole;
		public Action<String, Exception> onException;
		public Action<String> onError;
		public Action onInvalidIP;
		public Action onInvalidLogin;
		public Action onBegin;
		public Action onEnd;
		public Action<SOLNOTECRelayDevice> onAdd;
		public Action<SOLNOTECRelayDevice> onUpdate;

		public String Address { get; set; } = String.Empty;
		public String Name { get; set; }
		public String ProductType { get; set; }
		public Boolean isOnline { get; set; }
		public Boolean isLinked { get; set; }
		public int pollingSeconds { get; set; } = 30;

		public virtual void Dispose()
		{
		}
	}
}
