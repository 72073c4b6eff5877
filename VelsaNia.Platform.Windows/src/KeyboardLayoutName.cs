using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelsaNia.Platform.Windows;

/// <summary>The keyboard layout in use, by its Windows id (KLID), such as <c>00000405</c>.</summary>
public static partial class KeyboardLayoutName
{
    /// <summary>KL_NAMELENGTH: eight hex digits and the terminator.</summary>
    private const int NameLength = 9;

    /// <summary>The active layout's id; null off Windows, or when Windows does not say.</summary>
    public static string? Current()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        Span<char> name = stackalloc char[NameLength];
        if (!GetKeyboardLayoutName(ref MemoryMarshal.GetReference(name)))
            return null;

        int end = name.IndexOf('\0');
        return new string(end < 0 ? name : name[..end]);
    }

    [SupportedOSPlatform("windows")]
    [LibraryImport("user32.dll", EntryPoint = "GetKeyboardLayoutNameW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetKeyboardLayoutName(ref char name);
}
