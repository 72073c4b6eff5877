/*
 * Declares COM start-up, process-wide COM security and creation of a VSS backup components object,
 * along with the context, backup type and snapshot attribute values and the HRESULTs that callers
 * compare against. COM has to be initialized on the thread before CoInitializeSecurity runs and
 * before the backup object is created. CoInitializeSecurity can take effect only once per process.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelsaNia.Platform.Windows.Native;

/// <summary>COM接口vssapi.dll。</summary>
[SupportedOSPlatform("windows")]
internal static partial class VssApi
{
    internal const int VssCtxFileShareBackup = 0x10;
    internal const int VssCtxBackup = 0;
    internal const int VssBtFull = 1;
    internal const int VssVolsnapAttrPersistent = 1;
    internal const int VssObjectSnapshot = 3;
    /// <summary>
    /// All bits set, used as a wait timeout meaning no limit.
    /// </summary>
    internal const uint Infinite = 0xFFFFFFFF;

    internal const int SOk = 0;
    /// <summary>
    /// CoInitializeEx returns this when the thread was already initialized in the same model, so it
    /// counts as success too.
    /// </summary>
    internal const int SFalse = 1;
    /// <summary>
    /// CoInitializeEx returns this when the thread already uses a different apartment model.
    /// </summary>
    internal const int RpcEChangedMode = unchecked((int)0x80010106);
    /// <summary>
    /// CoInitializeSecurity returns this when security was already set for the process.
    /// </summary>
    internal const int RpcETooLate = unchecked((int)0x80010119);
    internal const int VssEBadState = unchecked((int)0x80042301);
    internal const int VssEUnexpected = unchecked((int)0x80042302);
    internal const int VssEProviderVeto = unchecked((int)0x80042306);
    internal const int VssEObjectNotFound = unchecked((int)0x80042308);
    internal const int VssEVolumeNotSupported = unchecked((int)0x8004230C);
    internal const int VssESnapshotSetInProgress = unchecked((int)0x80042316);
    internal const int VssEMaximumNumberOfSnapshotsReached = unchecked((int)0x80042317);
    internal const int VssEUnsupportedContext = unchecked((int)0x8004231B);
    internal const int VssEInsufficientStorage = unchecked((int)0x80042351);
    internal const int ErrorServiceDisabled = unchecked((int)0x80070422);
    internal const int RegdbEClassNotReg = unchecked((int)0x80040154);
    /// <summary>
    /// Passed to CoInitializeEx to join the multithreaded apartment.
    /// </summary>
    internal const uint CoinitMultithreaded = 0;
    internal const uint RpcCAuthnLevelPktPrivacy = 6;
    internal const uint RpcCImpLevelIdentify = 2;

    [DllImport("ole32.dll")] internal static extern int CoInitializeEx(nint pvReserved, uint dwCoInit);
    [LibraryImport("ole32.dll")]
    internal static partial int CoInitializeSecurity(nint pSecDesc, int cAuthSvc, nint asAuthSvc, nint pReserved1, uint dwAuthnLevel, uint dwImpLevel, nint pAuthList, uint dwCapabilities, nint pReserved3);

    /// <summary>
    /// The managed name differs from the exported entry point; ppBackup receives a raw COM
    /// interface pointer whose reference the caller must release.
    /// </summary>
    [LibraryImport("vssapi.dll", EntryPoint = "CreateVssBackupComponentsInternal")]
    internal static partial int CreateVssBackupComponents(out nint ppBackup);
}
