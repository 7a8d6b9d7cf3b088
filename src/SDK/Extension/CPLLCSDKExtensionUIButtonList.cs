using System.Collections.Generic;

using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
	// A list of up to number buttons for item, each labelled, drawn with coverType, their joins
	// numbered from start.
	public class CPLLCSDKExtensionUIButtonList
	{
		protected readonly ICPLLCOwner handler;
		protected readonly int coverType;
		protected readonly int start;
		protected readonly string item;
		protected readonly int number;
		protected readonly List<string> labels = new List<string>();

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner handler, int coverType, int start, string item, int number)
		{
			this.handler = handler;
			this.coverType = coverType;
			this.start = start;
			this.item = item;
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
