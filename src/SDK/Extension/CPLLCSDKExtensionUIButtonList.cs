using System.Collections.Generic;

using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
	// A list of up to number labelled buttons for item. The handler, coverType and join start say
	// how a panel draws it; this list keeps only its labels.
	public class CPLLCSDKExtensionUIButtonList
	{
		protected readonly int number;
		protected readonly List<string> labels = new List<string>();

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner handler, int coverType, int start, string item, int number)
		{
			this.number = number;
		}

		// The button labelled label, given the next free button when it has none; -1 when the
		// list is full.
		protected int button(string label)
		{
			var index = labels.IndexOf(label);
			if (index < 0 && labels.Count < number)
			{
				labels.Add(label);
				index = labels.Count - 1;
			}
			return index;
		}
	}
}
