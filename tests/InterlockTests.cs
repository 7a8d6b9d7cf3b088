using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

using Xunit;

// The WiZ tests share UDP 38900 and the licence folders, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class InterlockTests
    {
        private class Owner : ICPLLCOwner
        {
        }

        [Fact]
        public void SetModeSelectsOneModeAndCurrentIsEmptyWithoutOne()
        {
            var list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "mode", 2);
            Assert.Equal("", list.Current);
            list.setMode("hsv");
            list.setMode("cct");
            Assert.Equal("cct", list.Current);
            list.setMode("hsv");
            Assert.Equal("hsv", list.Current);
            // Two buttons are all there is: a third mode has none to show it, so nothing stays selected.
            list.setMode("scene");
            Assert.Equal("", list.Current);
        }
    }
}
