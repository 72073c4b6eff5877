using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// The machine's own secret store, the one the service reads: one file per secret in a folder
/// under the machine-wide application data that only LocalSystem and Administrators may open,
/// each sealed with DPAPI in the machine's scope.
/// </summary>
/// <remarks>
/// Machine-scope DPAPI lets any process on the machine unseal a blob, so the folder's access
/// list is what keeps the secrets; it is set when the folder is made and inherits nothing.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed partial class MachineSecretStore : ISecretStore
{
    // CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE
    private const uint ProtectFlags = 0x1 | 0x4;

    private readonly string _folder;

    /// <summary>Keeps its secrets in <see cref="DefaultFolder"/>.</summary>
    public MachineSecretStore() : this(DefaultFolder)
    {
    }

    /// <param name="folder">The folder the secrets are kept in; made, with its access list, on the first write.</param>
    public MachineSecretStore(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
    }

    /// <summary><c>VelsaNia\keys</c> in the machine-wide application data folder.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelsaNia", "keys");

    public string? Read(string name)
    {
        string path = PathFor(name);
        if (!File.Exists(path))
            return null;

        return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path), Entropy(name)));
    }

    public void Write(string name, string secret)
    {
        ArgumentNullException.ThrowIfNull(secret);

        CreateFolder();
        string path = PathFor(name);
        byte[] sealedSecret = Protect(Encoding.UTF8.GetBytes(secret), Entropy(name));

        // Written beside and moved over, so a reader never meets half a blob.
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, sealedSecret);
        File.Move(temporary, path, overwrite: true);
    }

    public void Delete(string name)
    {
        // A secret that is not there is already deleted.
        File.Delete(PathFor(name));
    }

    /// <summary>The file of a secret: the SHA-256 of its upper-cased name, as names hold characters no file name may.</summary>
    private string PathFor(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return Path.Combine(_folder, Convert.ToHexString(SHA256.HashData(Entropy(name))) + ".key");
    }

    /// <summary>The name goes into the seal too, so a blob copied to another name does not open.</summary>
    private static byte[] Entropy(string name) => Encoding.UTF8.GetBytes(name.ToUpperInvariant());

    private void CreateFolder()
    {
        if (Directory.Exists(_folder))
            return;

        string? parent = Path.GetDirectoryName(Path.GetFullPath(_folder));
        if (parent is not null)
            Directory.CreateDirectory(parent);

        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        new DirectoryInfo(_folder).Create(security);
    }

    private static unsafe byte[] Protect(byte[] data, byte[] entropy)
    {
        fixed (byte* dataPointer = data)
        fixed (byte* entropyPointer = entropy)
        {
            var input = new DataBlob { Size = data.Length, Data = (nint)dataPointer };
            var salt = new DataBlob { Size = entropy.Length, Data = (nint)entropyPointer };
            if (!CryptProtectData(ref input, 0, ref salt, 0, 0, ProtectFlags, out DataBlob output))
                throw new IOException(Strings.ErrorSecretWriteFailed(Marshal.GetLastWin32Error()));
            return TakeBlob(output);
        }
    }

    private static unsafe byte[] Unprotect(byte[] data, byte[] entropy)
    {
        fixed (byte* dataPointer = data)
        fixed (byte* entropyPointer = entropy)
        {
            var input = new DataBlob { Size = data.Length, Data = (nint)dataPointer };
            var salt = new DataBlob { Size = entropy.Length, Data = (nint)entropyPointer };
            if (!CryptUnprotectData(ref input, 0, ref salt, 0, 0, ProtectFlags, out DataBlob output))
                throw new IOException(Strings.ErrorSecretReadFailed(Marshal.GetLastWin32Error()));
            return TakeBlob(output);
        }
    }

    /// <summary>Copies a blob DPAPI allocated and frees it.</summary>
    private static byte[] TakeBlob(DataBlob blob)
    {
        try
        {
            byte[] bytes = new byte[blob.Size];
            Marshal.Copy(blob.Data, bytes, 0, blob.Size);
            return bytes;
        }
        finally
        {
            LocalFree(blob.Data);
        }
    }

    /// <summary>DATA_BLOB.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptProtectData(
        ref DataBlob dataIn, nint description, ref DataBlob entropy, nint reserved, nint prompt, uint flags, out DataBlob dataOut);

    [LibraryImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptUnprotectData(
        ref DataBlob dataIn, nint description, ref DataBlob entropy, nint reserved, nint prompt, uint flags, out DataBlob dataOut);

    [LibraryImport("kernel32.dll")]
    private static partial nint LocalFree(nint memory);
}
