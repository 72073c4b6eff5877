/*
 * Keeps named secrets for the signed-in user as generic credentials in Windows Credential Manager.
 * Read, Write and Delete each make one advapi32 call with the name as the target. A missing
 * credential reads as null and deletes as a no-op; other failures become IOException carrying the
 * Win32 error. The struct holds its strings as raw pointers, so Write makes unmanaged copies and
 * frees them after the call, and Read releases the returned buffer with CredFree.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// The signed-in user's secret store: generic credentials in the Windows Credential Manager,
/// named after the secret, the secret as the credential's blob.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsCredentialStore : ISecretStore
{
    private const uint CredTypeGeneric = 1;

    /// <summary>CRED_PERSIST_LOCAL_MACHINE: kept across sign-ins on this machine, not roamed.</summary>
    private const uint CredPersistLocalMachine = 2;

    private const int ErrorNotFound = 1168;

    public string? Read(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (!CredRead(name, CredTypeGeneric, 0, out nint pointer))
        {
            // The error is read right after the failed call, which SetLastError on the import
            // makes reliable.
            int error = Marshal.GetLastWin32Error();
            // No credential by that name is no secret, not a failure.
            if (error == ErrorNotFound)
                return null;
            throw new IOException(Strings.ErrorSecretReadFailed(error));
        }

        try
        {
            Credential credential = Marshal.PtrToStructure<Credential>(pointer);
            // The blob size is in bytes and each UTF-16 character takes two, so a 10-byte blob
            // yields 5 characters; an odd trailing byte is dropped by the integer division.
            return credential.CredentialBlobSize == 0
                ? string.Empty
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            // The managed string is built before this point, since the buffer belongs to the
            // system and is invalid once freed.
            CredFree(pointer);
        }
    }

    public void Write(string name, string secret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(secret);

        nint target = Marshal.StringToCoTaskMemUni(name);
        nint user = Marshal.StringToCoTaskMemUni(Environment.UserName);
        // The blob is the secret's UTF-16 text without a terminator.
        nint blob = Marshal.StringToCoTaskMemUni(secret);
        try
        {
            // Only the characters are counted, so "abc" gives a blob size of 6 and the terminator
            // that StringToCoTaskMemUni adds stays out of the stored secret.
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)(secret.Length * 2),
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = user,
            };

            if (!CredWrite(ref credential, 0))
                throw new IOException(Strings.ErrorSecretWriteFailed(Marshal.GetLastWin32Error()));
        }
        finally
        {
            // The blob copy is zeroed before it is freed, and all three buffers are released even
            // when CredWrite throws.
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
            Marshal.FreeCoTaskMem(user);
            Marshal.FreeCoTaskMem(target);
        }
    }

    public void Delete(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        if (!CredDelete(name, CredTypeGeneric, 0))
        {
            int error = Marshal.GetLastWin32Error();
            // A credential that is not there is already deleted.
            if (error != ErrorNotFound)
                throw new IOException(Strings.ErrorSecretWriteFailed(error));
        }
    }

    /// <summary>CREDENTIALW; the strings are raw pointers, FILETIME two halves.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Credential
    {
        /// <summary>
        /// The field order and types follow CREDENTIALW exactly; PtrToStructure and CredWrite both
        /// depend on that layout.
        /// </summary>
        public uint Flags;
        public uint Type;
        public nint TargetName;
        public nint Comment;
        public uint LastWrittenLow;
        public uint LastWrittenHigh;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    [LibraryImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredRead(string targetName, uint type, uint flags, out nint credential);

    [LibraryImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredWrite(ref Credential credential, uint flags);

    [LibraryImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredDelete(string targetName, uint type, uint flags);

    /// <summary>
    /// CredFree returns nothing, so no last error is kept for it.
    /// </summary>
    [LibraryImport("advapi32.dll")]
    private static partial void CredFree(nint buffer);
}
