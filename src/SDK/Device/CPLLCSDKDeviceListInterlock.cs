/*
 * A button-list device whose list is an interlock extension list; each member logs to onConsole,
 * then builds the list, reads its current value or forwards a mode to it.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
		{
		}

		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke(string.Format("[{0}]::newList:{1},{2}", UIDisplay.Name, item, number));
			return new CPLLCSDKExtensionUIListInterlock(UIHandler, UISettings.coverType, 100, item, number);
		}

		public string Current
		{
			get
			{
				// Yields an empty string when _list is not an interlock list or its Current is
				// null.
				return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
			}
		}

		/// <summary>
		/// Does nothing beyond logging when _list is not an interlock list.
		/// </summary>
		public void setMode(string mode)
		{
			onConsole?.Invoke("[" + UIDisplay.Name + "]::setMode:" + mode);
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
