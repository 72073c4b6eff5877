using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using VelsaNia.Engine.Platform;

namespace VelsaNia.Platform.Windows.HyperV;

/// <summary>
/// Boots a disk image in a throw-away Hyper-V machine: generation 2 for UEFI, generation 1 for
/// BIOS, the image as its only disk and no network. The guest's heartbeat integration service
/// answering means the operating system came up; the machine switching itself off first means it
/// did not. The machine is removed afterwards, the image left where it was.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HyperVBootTestHost : IBootTestHost
{
    private const ushort StateEnabled = 2;
    private const ushort StateDisabled = 3;
    private const ushort OperationalOk = 2;

    private const ushort ScreenWidth = 640;
    private const ushort ScreenHeight = 480;

    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(1);

    public bool IsAvailable => UnavailableReason.Length == 0;

    /// <summary>Empty when the Hyper-V management service answers; otherwise why it does not.</summary>
    public string UnavailableReason
    {
        get
        {
            try
            {
                using ManagementObject service = HyperVApi.ManagementService();
                return string.Empty;
            }
            catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException or InvalidOperationException)
            {
                return "Hyper-V is not installed, not running, or not open to this account (it needs an administrator or a member of Hyper-V Administrators): " + e.Message;
            }
        }
    }

    public BootTestResult Run(string imagePath,
                              int memoryMb,
                              BootFirmware firmware,
                              bool secureBoot,
                              TimeSpan timeout,
                              Action<BootTestStage>? progress = null,
                              CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(memoryMb);

        Stopwatch watch = Stopwatch.StartNew();
        progress?.Invoke(BootTestStage.Preparing);

        using ManagementObject service = HyperVApi.ManagementService();
        ManagementObject? machine = null;
        BootVerdict verdict;
        string bootPath;
        byte[] screenshot;

        try
        {
            machine = Define(service, "VelsaNia boot test " + Path.GetFileNameWithoutExtension(imagePath), firmware, secureBoot);
            using (ManagementObject settings = HyperVApi.Settings(machine))
            {
                SetMemory(service, settings, memoryMb);
                AttachDisk(service, settings, Path.GetFullPath(imagePath), firmware);
            }

            Invoke(machine, "RequestStateChange", "RequestedState", StateEnabled);

            progress?.Invoke(BootTestStage.Waiting);
            verdict = Watch(machine, timeout, cancellationToken);

            // Both are read while the guest still runs: the screen goes black once it is off.
            using (ManagementObject settings = HyperVApi.Settings(machine))
            {
                screenshot = Screenshot(service, settings);
                bootPath = BootPath(settings, firmware);
            }
        }
        finally
        {
            progress?.Invoke(BootTestStage.CleaningUp);
            if (machine is not null)
                Remove(service, machine);
        }

        return new BootTestResult(verdict, bootPath, screenshot, watch.Elapsed);
    }

    private static ManagementObject Define(ManagementObject service, string name, BootFirmware firmware, bool secureBoot)
    {
        using ManagementObject settings = HyperVApi.NewInstance("Msvm_VirtualSystemSettingData");
        settings["ElementName"] = name;
        // Generation 2 starts through UEFI only, generation 1 through BIOS only.
        settings["VirtualSystemSubType"] = firmware == BootFirmware.Uefi
            ? "Microsoft:Hyper-V:SubType:2"
            : "Microsoft:Hyper-V:SubType:1";
        if (firmware == BootFirmware.Uefi)
            settings["SecureBootEnabled"] = secureBoot;

        using ManagementBaseObject arguments = service.GetMethodParameters("DefineSystem");
        arguments["SystemSettings"] = settings.GetText(TextFormat.WmiDtd20);
        using ManagementBaseObject result = HyperVApi.Invoke(service, "DefineSystem", arguments);

        return new ManagementObject(
            new ManagementScope(HyperVApi.Namespace), new ManagementPath((string)result["ResultingSystem"]), null);
    }

    /// <summary>Fixed memory of the size asked for.</summary>
    private static void SetMemory(ManagementObject service, ManagementObject settings, int memoryMb)
    {
        using ManagementObject memory = Related(settings, "Msvm_MemorySettingData")
            ?? throw new InvalidOperationException("The virtual machine has no memory settings.");
        memory["VirtualQuantity"] = (ulong)memoryMb;
        memory["Reservation"] = (ulong)memoryMb;
        memory["Limit"] = (ulong)memoryMb;

        using ManagementBaseObject arguments = service.GetMethodParameters("ModifyResourceSettings");
        arguments["ResourceSettings"] = new[] { memory.GetText(TextFormat.WmiDtd20) };
        using ManagementBaseObject result = HyperVApi.Invoke(service, "ModifyResourceSettings", arguments);
    }

    /// <summary>
    /// The image as the first disk: on a new SCSI controller in generation 2, on the first IDE
    /// controller, which generation 1 machines are made with, otherwise.
    /// </summary>
    private static void AttachDisk(ManagementObject service, ManagementObject settings, string imagePath, BootFirmware firmware)
    {
        string controller;
        if (firmware == BootFirmware.Uefi)
        {
            using ManagementObject scsi = HyperVApi.ResourceTemplate(HyperVApi.ResourceSettings, "Microsoft:Hyper-V:Synthetic SCSI Controller");
            controller = AddResource(service, settings, scsi);
        }
        else
        {
            controller = settings.GetRelated(HyperVApi.ResourceSettings).Cast<ManagementObject>()
                .Where(resource => (string?)resource["ResourceSubType"] == "Microsoft:Hyper-V:Emulated IDE Controller"
                                   && (string?)resource["Address"] == "0")
                .Select(resource => resource.Path.Path)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("The virtual machine has no IDE controller.");
        }

        using ManagementObject drive = HyperVApi.ResourceTemplate(HyperVApi.ResourceSettings, "Microsoft:Hyper-V:Synthetic Disk Drive");
        drive["Parent"] = controller;
        drive["AddressOnParent"] = "0";
        string drivePath = AddResource(service, settings, drive);

        using ManagementObject disk = HyperVApi.ResourceTemplate(HyperVApi.StorageSettings, "Microsoft:Hyper-V:Virtual Hard Disk");
        disk["Parent"] = drivePath;
        disk["HostResource"] = new[] { imagePath };
        _ = AddResource(service, settings, disk);
    }

    private static string AddResource(ManagementObject service, ManagementObject settings, ManagementObject resource)
    {
        using ManagementBaseObject arguments = service.GetMethodParameters("AddResourceSettings");
        arguments["AffectedConfiguration"] = settings.Path.Path;
        arguments["ResourceSettings"] = new[] { resource.GetText(TextFormat.WmiDtd20) };
        using ManagementBaseObject result = HyperVApi.Invoke(service, "AddResourceSettings", arguments);
        return ((string[])result["ResultingResourceSettings"])[0];
    }

    /// <summary>Polls the machine until the heartbeat answers, the machine is off, or the time is up.</summary>
    private static BootVerdict Watch(ManagementObject machine, TimeSpan timeout, CancellationToken cancellationToken)
    {
        DateTime until = DateTime.UtcNow + timeout;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            machine.Get();
            if (HeartbeatAnswers(machine))
                return BootVerdict.Booted;
            if ((ushort)machine["EnabledState"] == StateDisabled)
                return BootVerdict.Failed;
            if (DateTime.UtcNow >= until)
                return BootVerdict.Inconclusive;

            cancellationToken.WaitHandle.WaitOne(Poll);
        }
    }

    private static bool HeartbeatAnswers(ManagementObject machine)
    {
        using ManagementObject? heartbeat = Related(machine, "Msvm_HeartbeatComponent");
        return heartbeat?["OperationalStatus"] is ushort[] { Length: > 0 } status && status[0] == OperationalOk;
    }

    /// <summary>The guest's screen as a bitmap; empty when Hyper-V has none to give.</summary>
    private static byte[] Screenshot(ManagementObject service, ManagementObject settings)
    {
        try
        {
            using ManagementBaseObject arguments = service.GetMethodParameters("GetVirtualSystemThumbnailImage");
            arguments["TargetSystem"] = settings.Path.Path;
            arguments["WidthPixels"] = ScreenWidth;
            arguments["HeightPixels"] = ScreenHeight;
            using ManagementBaseObject result = HyperVApi.Invoke(service, "GetVirtualSystemThumbnailImage", arguments);
            return result["ImageData"] is byte[] pixels
                ? Rgb565Bitmap.ToBmp(pixels, ScreenWidth, ScreenHeight)
                : [];
        }
        catch (Exception e) when (e is ManagementException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>
    /// What the firmware booted: in UEFI the device path of the first boot entry that names a
    /// loader file (the guest writes its own entry once it has started); in BIOS the first disk.
    /// </summary>
    private static string BootPath(ManagementObject settings, BootFirmware firmware)
    {
        if (firmware == BootFirmware.Bios)
            return "BIOS, IDE 0:0";

        List<ManagementObject> sources = settings.GetRelated("Msvm_BootSourceSettingData").Cast<ManagementObject>().ToList();
        string? loader = sources
            .Select(source => source["FirmwareDevicePath"] as string)
            .FirstOrDefault(path => path?.Contains(".efi", StringComparison.OrdinalIgnoreCase) == true);

        return loader
            ?? sources.Select(source => source["BootSourceDescription"] as string).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text))
            ?? "UEFI";
    }

    /// <summary>Turns the machine off and deletes it; a failure here leaves it for the person to remove by its name.</summary>
    private static void Remove(ManagementObject service, ManagementObject machine)
    {
        try
        {
            machine.Get();
            if ((ushort)machine["EnabledState"] != StateDisabled)
                Invoke(machine, "RequestStateChange", "RequestedState", StateDisabled);

            using ManagementBaseObject arguments = service.GetMethodParameters("DestroySystem");
            arguments["AffectedSystem"] = machine.Path.Path;
            using ManagementBaseObject result = HyperVApi.Invoke(service, "DestroySystem", arguments);
        }
        catch (Exception e) when (e is ManagementException or InvalidOperationException or COMException)
        {
            // The test's own outcome, or its own error, matters more than a machine left behind.
        }
        finally
        {
            machine.Dispose();
        }
    }

    private static void Invoke(ManagementObject target, string method, string parameter, object value)
    {
        using ManagementBaseObject arguments = target.GetMethodParameters(method);
        arguments[parameter] = value;
        using ManagementBaseObject result = HyperVApi.Invoke(target, method, arguments);
    }

    private static ManagementObject? Related(ManagementObject source, string className)
        => source.GetRelated(className).Cast<ManagementObject>().FirstOrDefault();
}
