/*
 * A device shown as a list of buttons; the list is built by newList, which a derived list may
 * replace.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.General;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner _owner;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            Device = device;
            _list = newList(item, number);
        }

        public SOLNOTECListButtonsDevice Device { get; }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getUi(), item, number);
        }

        protected SOLNOTECBaseDevice getUi() => Device;

        protected ICPLLCOwner getOwner() => _owner;
    }
}
