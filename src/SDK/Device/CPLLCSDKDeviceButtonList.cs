using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	// Shows one device as a list of buttons; newList makes the kind of list.
	public class CPLLCSDKDeviceButtonList
	{
		public Action<string> onConsole;

		public ICPLLCOwner UIHandler { get; }
		public SOLNOTECListButtonsDevice UIDisplay { get; }
		// The device shown also holds the look of its buttons.
		public SOLNOTECListButtonsDevice UISettings => UIDisplay;

		protected CPLLCSDKExtensionUIButtonList _list;

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
		{
			UIHandler = owner;
			UIDisplay = device;
			_list = newList(item, number);
		}

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			return new CPLLCSDKExtensionUIButtonList(UIHandler, UISettings.coverType, 100, item, number);
		}
	}
}
