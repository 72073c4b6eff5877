namespace VelsaNia.Engine.Volumes;

/// <summary>The bus a disk hangs on, numbered as Windows' STORAGE_BUS_TYPE.</summary>
public enum StorageBusType
{
    Unknown,
    Scsi,
    Atapi,
    Ata,
    Ieee1394,
    Ssa,
    FibreChannel,
    Usb,
    Raid,
    Iscsi,
    Sas,
    Sata,
    Sd,
    Mmc,
    Virtual,
    FileBackedVirtual,
    Spaces,
    Nvme,
    Scm,
    Ufs,
}
