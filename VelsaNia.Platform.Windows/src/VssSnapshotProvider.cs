/*
 * Creates Volume Shadow Copy snapshots of single volumes and checks whether a volume can have one,
 * all through COM calls on the VSS backup components. Each public operation first runs EnsureCom,
 * whose process-wide setup runs until it succeeds once and is then skipped; it then builds a fresh
 * components object. Each HRESULT goes through Check, which turns failures into a VssException. On
 * success CreateSnapshot hands the components object to a VssSnapshot, which deletes the snapshot
 * and releases the object when disposed.
 */
using System.Runtime.InteropServices;
using VelsaNia.Engine.Volumes;
using VelsaNia.Platform.Windows.Native;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Platform.Windows;

/// <summary>
/// A VSS error reported as an HRESULT.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VssException : Exception
{
    /// <summary>
    /// The message joins the operation, a localized description and the code as eight hex digits;
    /// for example, an hresult of -1 prints as 0xFFFFFFFF.
    /// </summary>
    public VssException(string operation, int hresult)
        : base($"{operation} → {Describe(hresult)} (HRESULT 0x{hresult:X8})")
    {
        Operation = operation;
        // HResult carries the raw code, so callers can compare it without parsing the message.
        HResult = hresult;
    }

    public string Operation { get; }

    /// <summary>
    /// Known codes pick a resource key for Strings.VssFailure; any other code falls through to
    /// Vss_Unknown.
    /// </summary>
    private static string Describe(int hresult) => Strings.VssFailure(hresult switch
    {
        VssApi.VssEBadState => "Vss_BadState",
        VssApi.VssEUnexpected => "Vss_Unexpected",
        VssApi.VssEProviderVeto => "Vss_ProviderVeto",
        VssApi.VssEObjectNotFound => "Vss_ObjectNotFound",
        VssApi.VssEVolumeNotSupported => "Vss_VolumeNotSupported",
        VssApi.VssESnapshotSetInProgress => "Vss_SnapshotSetInProgress",
        VssApi.VssEMaximumNumberOfSnapshotsReached => "Vss_MaximumSnapshots",
        VssApi.VssEUnsupportedContext => "Vss_UnsupportedContext",
        -2147212513 => "Vss_InsufficientStorage",
        VssApi.ErrorServiceDisabled => "Vss_ServiceDisabled",
        VssApi.RegdbEClassNotReg => "Vss_ClassNotRegistered",
        -2147024891 => "Vss_AccessDenied",
        _ => "Vss_Unknown",
    });
}

/// <summary>
/// Creates Volume Shadow Copy snapshots of single volumes. The snapshot stays until its <see cref="IDisposable.Dispose"/> is called.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VssSnapshotProvider : ISnapshotProvider
{
    /// <summary>
    /// A negative HRESULT is a failure; Check and the security test in EnsureCom depend on that
    /// sign.
    /// </summary>
    private const int Ok = 0;
    private const int VssVolumeNotSupported = -2147212532;
    private const int RpcChangedMode = -2147417850;
    private const int RpcTooLate = -2147417831;

    private const int VssCtxFileShareBackup = 16;
    private const int VssBtFull = 1;
    private const int VssVolsnapAttrPersistent = 1;
    private const int VssObjectSnapshot = 3;

    private const uint CoinitMultithreaded = 0;
    private const uint RpcCAuthnLevelPktPrivacy = 6;
    private const uint RpcCImpLevelIdentify = 2;
    private const uint EoacNone = 0;

    /// <summary>
    /// ComLock guards _comInitialized, so two threads making a first call together run the COM
    /// setup only once.
    /// </summary>
    private static readonly Lock ComLock = new();
    private static bool _comInitialized;

    /// <summary>
    /// The components object is initialized with the same backup and context calls as
    /// CreateSnapshot, so the answer matches the context the snapshot will use. The object is
    /// released in the finally block on every path.
    /// </summary>
    public bool IsVolumeSupported(string volumeId)
    {
        EnsureCom();

        var backup = CreateComponents();

        try
        {
            Check(backup.InitializeForBackup(null), "InitializeForBackup");
            Check(backup.SetContext(VssCtxFileShareBackup), "SetContext");

            // Guid.Empty as the provider id leaves the choice of provider to VSS.
            var result = backup.IsVolumeSupported(Guid.Empty, NormalizeVolumeName(volumeId), out var supported);

            // The volume unknown to VSS is a negative answer, not a failure.
            if (result == VssVolumeNotSupported)
                return false;

            Check(result, "IsVolumeSupported");

            return supported;
        }
        finally
        {
            Marshal.ReleaseComObject(backup);
        }
    }

    /// <summary>
    /// VSS needs these calls in this order: initialize, set context, set backup state, start a set,
    /// add the volume, and run the set. The snapshotDelivered flag decides who releases the
    /// components object: this method on failure, or the returned snapshot on success.
    /// </summary>
    public IVolumeSnapshot CreateSnapshot(string volumeId)
    {
        EnsureCom();

        var backup = CreateComponents();
        var snapshotDelivered = false;

        try
        {
            Check(backup.InitializeForBackup(null), "InitializeForBackup");
            Check(backup.SetContext(VssCtxFileShareBackup), "SetContext");
            // A full backup without selected components.
            Check(backup.SetBackupState(false, false, VssBtFull, false), "SetBackupState");
            Check(backup.StartSnapshotSet(out var setId), "StartSnapshotSet");
            Check(
                backup.AddToSnapshotSet(NormalizeVolumeName(volumeId), Guid.Empty, out var snapshotId),
                "AddToSnapshotSet");
            Check(backup.DoSnapshotSet(out var async), "DoSnapshotSet");
            // DoSnapshotSet only starts the work, and the snapshot properties can be read only
            // after it completes.
            AwaitAsync(async, "DoSnapshotSet");

            Check(backup.GetSnapshotProperties(snapshotId, out var properties), "GetSnapshotProperties");

            // When the persistent bit is clear in the attributes, the snapshot counts as
            // auto-released. For example, attributes 0 give true and attributes 1 give false.
            try
            {
                // The device path is copied into a managed string before the finally block frees
                // the native strings. A null pointer becomes a VssException with hresult 0.
                var devicePath = Marshal.PtrToStringUni(properties.SnapshotDeviceObject)
                                 ?? throw new VssException("GetSnapshotProperties (empty device path)", 0);

                // Ownership of the interface moves to the result shadow copy; once the
                // copy is disposed it releases the interface.
                var snapshot = new VssSnapshot(
                    backup,
                    snapshotId,
                    volumeId,
                    devicePath,
                    DateTimeOffset.FromFileTime(properties.CreationTimestamp),
                    (properties.SnapshotAttributes & VssVolsnapAttrPersistent) == 0);

                snapshotDelivered = true;
                return snapshot;
            }
            finally
            {
                FreeSnapshotProperties(ref properties);
            }
        }
        finally
        {
            // Once the snapshot owns the components object, releasing it here as well would
            // release it twice.
            if (!snapshotDelivered)
                Marshal.ReleaseComObject(backup);
        }
    }

    /// <summary>
    /// A nonzero hr or a null pointer throws. The runtime wrapper holds its own reference, so the
    /// reference returned by CreateVssBackupComponents is released in the finally block.
    /// </summary>
    private static IVssBackupComponents CreateComponents()
    {
        var hr = VssApi.CreateVssBackupComponents(out var pointer);

        if (hr != Ok || pointer == IntPtr.Zero)
            throw new VssException("CreateVssBackupComponents", hr);

        try
        {
            return (IVssBackupComponents)Marshal.GetObjectForIUnknown(pointer);
        }
        finally
        {
            Marshal.Release(pointer);
        }
    }

    private static void EnsureCom()
    {
        using var _ = ComLock.EnterScope();

        if (_comInitialized)
            return;

        // The constant requests the multithreaded apartment. A positive result such as S_FALSE
        // passes the hr < 0 test further down.
        var hr = VssApi.CoInitializeEx(0, CoinitMultithreaded);

        // S_FALSE means COM is already initialized in this mode - exactly what's
        // needed. A thread that is already STA cannot be switched.
        if (hr == RpcChangedMode)
            throw new InvalidOperationException(
                "VSS needs a thread in MTA mode, but this one is STA. Run the operation on a thread without [STAThread].");

        if (hr < 0)
            throw new VssException("CoInitializeEx", hr);

        // Security set up earlier in the process is reported as too late, which is no error.
        var securityHr = VssApi.CoInitializeSecurity(
            0,
            -1,
            0,
            0,
            RpcCAuthnLevelPktPrivacy,
            RpcCImpLevelIdentify,
            0,
            EoacNone,
            0);

        // A value of -1 for the authentication services lets COM choose them; the only negative
        // result this code tolerates is RpcTooLate.
        if (securityHr < 0 && securityHr != RpcTooLate)
            throw new VssException("CoInitializeSecurity", securityHr);

        // The flag is set only after both calls succeed, so a failed setup runs again on the next
        // call.
        _comInitialized = true;
    }

    /// <summary>
    /// Waits for the completion of the asynchronous operation and releases it.
    /// </summary>
    private static void AwaitAsync(IVssAsync async, string operation)
    {
        try
        {
            // uint.MaxValue waits without a time limit. A successful Wait says nothing about how
            // the operation ended, so the status from QueryStatus is checked separately.
            Check(async.Wait(uint.MaxValue), operation + " (Wait)");

            Check(async.QueryStatus(out var status, 0), operation + " (QueryStatus)");
            Check(status, operation);
        }
        finally
        {
            Marshal.ReleaseComObject(async);
        }
    }

    /// <summary>
    /// Frees the strings of a shadow copy allocated by the component (VssFreeSnapshotProperties).
    /// </summary>
    private static void FreeSnapshotProperties(ref VssSnapshotProp properties)
    {
        // Each pointer is reset to zero after it is freed, so a repeated call skips it.
        FreeString(ref properties.SnapshotDeviceObject);
        FreeString(ref properties.OriginalVolumeName);
        FreeString(ref properties.OriginatingMachine);
        FreeString(ref properties.ServiceMachine);
        FreeString(ref properties.ExposedName);
        FreeString(ref properties.ExposedPath);
    }

    internal static void FreeString(ref IntPtr pointer)
    {
        if (pointer == IntPtr.Zero)
            return;

        Marshal.FreeCoTaskMem(pointer);
        pointer = IntPtr.Zero;
    }

    /// <summary>
    /// A trailing backslash is added only when one is missing. For example, "\\?\Volume{id}"
    /// becomes "\\?\Volume{id}\", and a name that already ends in a backslash is returned
    /// unchanged.
    /// </summary>
    private static string NormalizeVolumeName(string volumeId)
        => volumeId.EndsWith('\\') ? volumeId : volumeId + "\\";

    /// <summary>
    /// Only negative codes throw; success codes with a positive value pass.
    /// </summary>
    private static void Check(int hresult, string operation)
    {
        if (hresult < 0)
            throw new VssException(operation, hresult);
    }

    private sealed class VssSnapshot : IVolumeSnapshot
    {
        /// <summary>
        /// The field is nullable so that Dispose can take the object out exactly once.
        /// </summary>
        private IVssBackupComponents? _backup;

        public VssSnapshot(
            IVssBackupComponents backup,
            Guid id,
            string sourceVolumeId,
            string devicePath,
            DateTimeOffset createdAt,
            bool isAutoReleased)
        {
            _backup = backup;
            Id = id;
            SourceVolumeId = sourceVolumeId;
            DevicePath = devicePath;
            CreatedAt = createdAt;
            IsAutoReleased = isAutoReleased;
        }

        public Guid Id { get; }

        public string SourceVolumeId { get; }

        public string DevicePath { get; }

        public DateTimeOffset CreatedAt { get; }

        public bool IsAutoReleased { get; }

        public void Dispose()
        {
            // The exchange hands the object to only the first of any repeated or concurrent
            // Dispose calls; every later call sees null and returns.
            var backup = Interlocked.Exchange(ref _backup, null);

            if (backup is null)
                return;

            try
            {
                // The snapshot is deleted by its own id as a single snapshot object.
                backup.DeleteSnapshots(
                    Id,
                    VssObjectSnapshot,
                    false,
                    out _,
                    out _);
            }
            catch (COMException)
            {
                // The snapshot may already be gone - released with the interface; that is not a failure.
            }
            finally
            {
                // The components object is released whether or not the delete succeeded.
                Marshal.ReleaseComObject(backup);
            }
        }
    }
}
