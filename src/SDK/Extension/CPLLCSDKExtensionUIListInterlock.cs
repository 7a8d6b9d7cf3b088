using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
	// A button list of which at most one button is selected at a time.
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		private int selected = -1;

		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner handler, int coverType, int start, string item, int number)
			: base(handler, coverType, start, item, number)
		{
		}

		// The selected button's label; null when none is selected.
		public string Current
		{
			get
			{
				lock (labels) return selected < 0 ? null : labels[selected];
			}
		}

		// Selects mode's button and clears the others; a mode with no button to show it (empty, or
		// the list full) clears them all.
		public void setMode(string mode)
		{
			lock (labels) selected = string.IsNullOrEmpty(mode) ? -1 : button(mode);
		}
	}
}
