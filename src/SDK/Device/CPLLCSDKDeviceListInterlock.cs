/*
 * Wraps a button list whose inner list is an interlock list, so one choice is current at a time;
 * it builds that list, reads back the current choice and forwards mode changes to it, logging each
 * step to the console callback when one is set.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.General;

using CTimer = Crestron.SimplSharp.CTimer;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock
           : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {

        }
        /// <summary>
        /// Logs, then builds the interlock list from the owner's coverType, a fixed 100, and the
        /// given item and count.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"[{Device.Name}.{item}.{number}.newList]");
            return new CPLLCSDKExtensionUIListInterlock(getUi(), getOwner().coverType, 100, item, number);
        }
        public string Current
        {
            // Yields an empty string, never null, when _list is not an interlock list or has no
            // current value.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; }
        }
        public void setMode(string mode)
        {
            // Logs even when _list is not an interlock list, and then the mode change is silently
            // skipped.
            onConsole?.Invoke($"{Device.Name}.setMode=[" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
