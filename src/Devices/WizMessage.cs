/*
 * A plain holder pairing a text with an IPEndPoint named From and an isPush flag; each property
 * simply reads and writes its backing field, with no checks.
 */
using System.Net;

namespace SOLNOTEC.Devices
{
    //
    // ---------------------------------------------------------------- Class WizMessage
    //

	public class WizMessage
    {
        //
        // ---------------------------------------------------------------- Exposed Properties
        //

		private IPEndPoint nFrom;
		public IPEndPoint From
		{ get { return nFrom; }
            set { nFrom = value; } }

		private string nText;
		public string Text
		{ get { return nText; }
            set { nText = value; } }

		private bool nisPush;
		public bool isPush
		{ get { return nisPush; }
            set { nisPush = value; } }


        //
        // ---------------------------------------------------------------- Constructor
        //

		public WizMessage() {}
	}
}
