namespace SOLNOTEC.SDK.Device
{
	// The program that owns a device's user interface and handles its lists; the host hands it
	// in.
	public interface ICPLLCOwner
	{
	}
}
