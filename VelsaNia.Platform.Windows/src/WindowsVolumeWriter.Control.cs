using System.Runtime.InteropServices;
using VelsaNia.Platform.Windows.Native;

namespace VelsaNia.Platform.Windows;

public sealed partial class WindowsVolumeWriter
{
    /// <summary>
    /// Sends <paramref name="code"/> to the volume with no input, filling <paramref name="output"/>
    /// when it is not empty. False when the device refuses it.
    /// </summary>
    private bool Control(uint code, Span<byte> output)
    {
        // With no output the byte only gives the ref parameters something to point at; both
        // lengths say how much of them the device may use.
        byte none = 0;
        ref byte target = ref output.IsEmpty ? ref none : ref MemoryMarshal.GetReference(output);

        return DiskIoctl.DeviceIoControl(
            _handle, code, ref none, 0, ref target, (uint)output.Length, out _, 0);
    }
}
