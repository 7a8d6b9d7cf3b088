namespace SOLNOTEC.Devices
{
    // The default, unknown, is no light kind: a device is a light only once identified.
    public enum WizKind { unknown, color, tunable, dimmable, socket, fan }
}
