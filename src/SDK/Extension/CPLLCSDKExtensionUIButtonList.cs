/*
 * A list of buttons shown on a device, named after the item and numbered from 1. The interlock
 * list keeps one button current at a time: a new mode replaces the one before it.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(SOLNOTECBaseDevice ui, string item, int number)
        {
            Buttons = new string[number];
            for (int i = 0; i < number; i++)
            {
                Buttons[i] = $"{item} {i + 1}";
            }
        }

        public string[] Buttons { get; }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(SOLNOTECBaseDevice ui, int coverType, int level, string item, int number)
            : base(ui, item, number)
        {
        }

        public string Current { get; private set; }

        public void setMode(string mode)
        {
            Current = mode;
        }
    }
}
