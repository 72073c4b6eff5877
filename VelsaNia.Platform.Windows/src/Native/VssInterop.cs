/*
 * Declares the COM interfaces and the snapshot-property structure that drive Volume Shadow Copy
 * Service from managed code. Calls go through vtable slots in declared order, and each method
 * returns its HRESULT as an int because of PreserveSig, so callers must check every result
 * themselves. DoSnapshotSet returns an IVssAsync, whose Wait and QueryStatus show when the
 * background work ended and how it went. GetSnapshotProperties fills a VssSnapshotProp whose
 * string pointers the caller owns and must free.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelsaNia.Platform.Windows.Native;

/// <summary>
/// IVssBackupComponents from vsbackup.h. COM calls go by vtable slot, so every method is declared
/// in the header's order up to IsVolumeSupported, the last one used; those not used take raw
/// pointers and are never called.
/// </summary>
[ComImport]
[Guid("665c1d5f-c218-414d-a05d-7fef5f9d5c86")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IVssBackupComponents
{
    /// <summary>
    /// InterfaceIsIUnknown puts IUnknown's three slots first, so this is slot 3; inserting,
    /// removing or reordering any method below shifts every later slot and calls a different native
    /// function.
    /// </summary>
    [PreserveSig] int GetWriterComponentsCount(out uint components);

    [PreserveSig] int GetWriterComponents(uint writer, out nint writerComponents);

    /// <summary>
    /// A null xml is marshalled as a null BSTR.
    /// </summary>
    [PreserveSig] int InitializeForBackup([MarshalAs(UnmanagedType.BStr)] string? xml);

    /// <remarks>The three flags are C++ <c>bool</c>, one byte each.</remarks>
    [PreserveSig]
    int SetBackupState(
        [MarshalAs(UnmanagedType.U1)] bool selectComponents,
        [MarshalAs(UnmanagedType.U1)] bool backupBootableSystemState,
        int backupType,
        [MarshalAs(UnmanagedType.U1)] bool partialFileSupport);

    [PreserveSig] int InitializeForRestore([MarshalAs(UnmanagedType.BStr)] string xml);

    [PreserveSig] int SetRestoreState(int restoreType);

    [PreserveSig] int GatherWriterMetadata(out nint async);

    [PreserveSig] int GetWriterMetadataCount(out uint writers);

    [PreserveSig] int GetWriterMetadata(uint writer, out Guid instance, out nint metadata);

    [PreserveSig] int FreeWriterMetadata();

    [PreserveSig] int AddComponent(Guid instance, Guid writer, int componentType, nint logicalPath, nint componentName);

    [PreserveSig] int PrepareForBackup(out nint async);

    [PreserveSig] int AbortBackup();

    [PreserveSig] int GatherWriterStatus(out nint async);

    [PreserveSig] int GetWriterStatusCount(out uint writers);

    [PreserveSig] int FreeWriterStatus();

    [PreserveSig] int GetWriterStatus(uint writer, out Guid instance, out Guid writerId, out nint writerName, out int state, out int failure);

    [PreserveSig] int SetBackupSucceeded(Guid instance, Guid writer, int componentType, nint logicalPath, nint componentName, byte succeeded);

    [PreserveSig] int SetBackupOptions(Guid writer, int componentType, nint logicalPath, nint componentName, nint backupOptions);

    [PreserveSig] int SetSelectedForRestore(Guid writer, int componentType, nint logicalPath, nint componentName, byte selectedForRestore);

    [PreserveSig] int SetRestoreOptions(Guid writer, int componentType, nint logicalPath, nint componentName, nint restoreOptions);

    [PreserveSig] int SetAdditionalRestores(Guid writer, int componentType, nint logicalPath, nint componentName, byte additionalResources);

    [PreserveSig] int SetPreviousBackupStamp(Guid writer, int componentType, nint logicalPath, nint componentName, nint previousBackupStamp);

    [PreserveSig] int SaveAsXML(out nint xml);

    [PreserveSig] int BackupComplete(out nint async);

    [PreserveSig] int AddAlternativeLocationMapping(Guid writer, int componentType, nint logicalPath, nint componentName, nint path, nint filespec, byte recursive, nint destination);

    [PreserveSig] int AddRestoreSubcomponent(Guid writer, int componentType, nint logicalPath, nint componentName, nint subComponentLogicalPath, nint subComponentName, byte repair);

    [PreserveSig] int SetFileRestoreStatus(Guid writer, int componentType, nint logicalPath, nint componentName, int status);

    [PreserveSig] int AddNewTarget(Guid writer, int componentType, nint logicalPath, nint componentName, nint path, nint fileName, byte recursive, nint alternatePath);

    [PreserveSig] int SetRangesFilePath(Guid writer, int componentType, nint logicalPath, nint componentName, uint partialFile, nint rangesFile);

    [PreserveSig] int PreRestore(out nint async);

    [PreserveSig] int PostRestore(out nint async);

    [PreserveSig] int SetContext(int context);

    [PreserveSig] int StartSnapshotSet(out Guid snapshotSetId);

    [PreserveSig] int AddToSnapshotSet([MarshalAs(UnmanagedType.LPWStr)] string volumeName, Guid providerId, out Guid snapshotId);

    /// <summary>
    /// Unlike the methods that hand back their async result as nint, this out parameter is typed
    /// IVssAsync, so the runtime wraps it in a runtime callable wrapper and the caller never
    /// touches the raw pointer.
    /// </summary>
    [PreserveSig] int DoSnapshotSet(out IVssAsync async);

    /// <remarks><paramref name="forceDelete"/> is a Win32 <c>BOOL</c>, four bytes.</remarks>
    [PreserveSig]
    int DeleteSnapshots(
        Guid sourceObjectId,
        int sourceObjectType,
        [MarshalAs(UnmanagedType.Bool)] bool forceDelete,
        out int deletedSnapshots,
        out Guid nondeletedSnapshotId);

    [PreserveSig] int ImportSnapshots(out nint async);

    [PreserveSig] int BreakSnapshotSet(Guid snapshotSetId);

    /// <summary>
    /// VSS fills the structure in place, so its sequential layout must match VSS_SNAPSHOT_PROP
    /// field for field, or every later field is read at the wrong offset.
    /// </summary>
    [PreserveSig] int GetSnapshotProperties(Guid snapshotId, out VssSnapshotProp properties);

    [PreserveSig] int Query(Guid queriedObjectId, int queriedObjectType, int returnedObjectsType, out nint enumerator);

    /// <summary>
    /// The HRESULT only says whether the query itself worked; the answer comes back in the
    /// four-byte BOOL out parameter.
    /// </summary>
    [PreserveSig]
    int IsVolumeSupported(
        Guid providerId,
        [MarshalAs(UnmanagedType.LPWStr)] string volumeName,
        [MarshalAs(UnmanagedType.Bool)] out bool supportedByThisProvider);
}

/// <summary>IVssAsync from vss.h: the handle of an operation VSS runs in the background.</summary>
[ComImport]
[Guid("507C37B4-CF5B-4e95-B0AF-14EB9767467E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[SupportedOSPlatform("windows")]
internal interface IVssAsync
{
    /// <summary>
    /// This interface also starts after IUnknown's three slots, so Cancel is slot 3, Wait slot 4
    /// and QueryStatus slot 5.
    /// </summary>
    [PreserveSig] int Cancel();

    /// <summary>
    /// The returned HRESULT only says whether waiting succeeded; the operation's own outcome must
    /// still be read with QueryStatus.
    /// </summary>
    [PreserveSig] int Wait(uint milliseconds);

    /// <param name="status">The outcome of the operation itself, as an HRESULT.</param>
    /// <param name="reserved">Must be null.</param>
    [PreserveSig] int QueryStatus(out int status, nint reserved);
}

/// <summary>
/// VSS_SNAPSHOT_PROP. The strings are allocated by VSS and freed by the caller
/// (<c>VssFreeSnapshotProperties</c> frees them with CoTaskMemFree), so they stay raw pointers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct VssSnapshotProp
{
    /// <summary>
    /// Each Guid takes 16 bytes, so SnapshotsCount sits at offset 32.
    /// </summary>
    public Guid SnapshotId;
    public Guid SnapshotSetId;
    public int SnapshotsCount;
    /// <summary>
    /// On 64-bit, sequential layout pads after the four-byte count, so this pointer starts at
    /// offset 40, as in the C structure.
    /// </summary>
    public nint SnapshotDeviceObject;
    /// <summary>
    /// Like the other string pointers here, this is VSS-allocated UTF-16 and must be read before
    /// the properties are freed.
    /// </summary>
    public nint OriginalVolumeName;
    public nint OriginatingMachine;
    public nint ServiceMachine;
    public nint ExposedName;
    public nint ExposedPath;
    /// <summary>
    /// Back at a Guid after six pointers: offset 88 on 64-bit.
    /// </summary>
    public Guid ProviderId;
    /// <summary>
    /// A set of VSS_VOLUME_SNAPSHOT_ATTRIBUTES bit flags, kept as a plain int.
    /// </summary>
    public int SnapshotAttributes;

    /// <summary>VSS_TIMESTAMP: a FILETIME as one 64-bit number.</summary>
    public long CreationTimestamp;

    /// <summary>VSS_SNAPSHOT_STATE.</summary>
    public int Status;
}
