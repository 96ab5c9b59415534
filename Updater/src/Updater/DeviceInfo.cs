namespace Updater
{
    /// <summary>A MIDI output device as MidiOutput.GetDevices lists it.</summary>
    internal sealed class DeviceInfo
    {
        public int Index;
        public string Name;
    }
}
