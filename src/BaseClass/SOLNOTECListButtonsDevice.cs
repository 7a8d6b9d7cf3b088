using System;

namespace SOLNOTEC.BaseClass
{
    //
    // ---------------------------------------------------------------- Class SOLNOTECListButtonsDevice
    //
    // The device a button list shows: its display name and the cover its buttons are drawn with.

    public class SOLNOTECListButtonsDevice
    {
        public String Name = String.Empty;
        public Int32 coverType = 0;
    }
}
