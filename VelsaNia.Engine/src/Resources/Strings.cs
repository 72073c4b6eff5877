/*
 * Turns message keys into display text in one presentation culture, backed by a single
 * ResourceManager over this assembly's embedded resources. Each member either looks a key up
 * through Get, which returns the key in square brackets when no culture in the fallback chain has
 * it, or goes through Format, which fills the looked-up template's positional placeholders using
 * Culture's number and date rules. A few members first choose the key from an enum value, a count
 * or a schedule. Culture is the only mutable state: unpinned, each lookup follows the calling
 * thread's UI culture, and pinning it also rewrites the process and thread culture defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace VelsaNia.Engine.Resources
{
    /// <summary>
    /// Strings the running machine shows to the person at it, looked up by key
    /// in the presentation culture.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Resources are looked up under the base name "VelsaNia.Engine.Resources.Strings" in this
        /// type's assembly; renaming the namespace or the resource file without changing this
        /// string makes every lookup miss and fall back to the bracketed key.
        /// </summary>
        private static readonly ResourceManager Manager =
            new("VelsaNia.Engine.Resources.Strings", typeof(Strings).Assembly);

        /// <summary>
        /// The culture to report in — the UI's, by default; a caller may pin one,
        /// which then also becomes the culture of the current and every new thread.
        /// </summary>
        private static CultureInfo? _overrideCulture;

        /// <summary>
        /// Reading returns the pinned culture when one has been assigned, and otherwise the calling
        /// thread's CurrentUICulture at the moment of the call. Without a pin, two threads with
        /// different UI cultures get different languages from the same member. Once a pin exists, a
        /// thread that later sets its own CurrentUICulture still gets pinned text here, because the
        /// getter never consults the thread culture while the pin is set.
        /// </summary>
        public static CultureInfo Culture
        {
            // Culture is read afresh by every Get, Format and ScheduleText call rather than
            // captured once. A change of pin, or of an unpinned thread's UI culture, therefore
            // takes effect at the next lookup, while strings already built keep the language they
            // were built in.
            get => _overrideCulture ?? CultureInfo.CurrentUICulture;
            // One assignment puts the same culture into the pin, into both process-wide thread
            // defaults and into both cultures of the assigning thread. Lookups here, number and
            // date formatting done without an explicit provider, and ResourceManager lookups that
            // omit a culture therefore agree on that thread.
            set
            {
                // The pin is written first, so any lookup that runs after this line already uses
                // the new culture, even before the thread settings below have been updated.
                _overrideCulture = value;
                // DefaultThreadCurrentCulture sets the formatting culture for threads that have
                // not set their own, including threads started later. Format here passes Culture
                // to string.Format explicitly, so this line matters for formatting done outside
                // this class, not for the text these members build.
                CultureInfo.DefaultThreadCurrentCulture = value;
                // DefaultThreadCurrentUICulture makes a ResourceManager.GetString(key) call
                // without a culture argument, on a thread that has not set its own UI culture,
                // resolve in the same language as Get.
                CultureInfo.DefaultThreadCurrentUICulture = value;
                // CurrentCulture changes only the thread doing the assignment. Other threads that
                // have already set their own culture keep it and go on formatting numbers and
                // dates in their old convention.
                CultureInfo.CurrentCulture = value;
                // Without this line the assigning thread would keep its old UI culture. Code on
                // that thread that reads the exposed ResourceManager with no culture argument
                // would then answer in a different language than Get does.
                CultureInfo.CurrentUICulture = value;
            }
        }

        /// <summary>The underlying resource manager.</summary>
        public static ResourceManager ResourceManager => Manager;

        /// <summary>
        /// The message for <paramref name="key"/>, in the presentation culture.
        /// </summary>
        public static string Get(string key)
            => Manager.GetString(key, Culture) ?? $"[{key}]";

        /// <summary>The message for <paramref name="key"/>, formatted with its positional arguments.</summary>
        public static string Format(string key, params object[] args)
            => string.Format(Culture, Get(key), args);

        // --- individual messages ------------------------------------------

        public static string CliHelp => Get("Cli_Help");
        /// <summary>
        /// Format looks the template up first and then substitutes, with command as {0}. Only the
        /// template is parsed for placeholders, so braces typed in the command are copied
        /// literally, and a null command prints as empty text. If the key is missing, the template
        /// becomes "[Cli_UnknownCommand]". That text has no placeholders, so the argument is
        /// dropped and the bracketed key alone is returned.
        /// </summary>
        public static string CliUnknownCommand(string command) => Format("Cli_UnknownCommand", command);
        /// <summary>
        /// message goes in as {0}. If a translation names a higher index such as {1}, string.Format
        /// throws FormatException because only one argument exists. A one-argument key may
        /// therefore use only {0}, although it may repeat it as often as it likes.
        /// </summary>
        public static string CliUnexpectedError(string message) => Format("Cli_UnexpectedError", message);

        /// <summary>
        /// Get passes the key and Culture to the ResourceManager, which walks the culture's parent
        /// chain before giving up: for de-AT it tries de-AT, then de, then the neutral resources.
        /// Only when no level has the key does the text come back bracketed, as
        /// "[Cli_Info_Platform]".
        /// </summary>
        public static string CliInfoPlatform => Get("Cli_Info_Platform");
        /// <summary>
        /// Each expression-bodied property does a fresh lookup on every read. Storing the returned
        /// string in a field freezes its language, whereas reading the property again follows a
        /// changed Culture.
        /// </summary>
        public static string CliInfoRuntime => Get("Cli_Info_Runtime");
        public static string CliInfoPrivileges => Get("Cli_Info_Privileges");
        /// <summary>
        /// The administrator and standard-user texts are separate keys with no arguments. Nothing
        /// in this class decides which of them applies; the reader of these properties picks one.
        /// </summary>
        public static string CliInfoAdministrator => Get("Cli_Info_Administrator");
        public static string CliInfoStandardUser => Get("Cli_Info_StandardUser");
        /// <summary>
        /// This is a bare lookup like its neighbours. A translation may contain any characters,
        /// braces included, because Get returns the text without passing it through string.Format.
        /// </summary>
        public static string CliInfoElevationNeeded => Get("Cli_Info_ElevationNeeded");

        /// <summary>
        /// The volume column headings return bare words and no padding. Their widths differ between
        /// languages, so any table alignment has to be computed from the strings actually returned,
        /// not from the source-language text.
        /// </summary>
        public static string CliVolumesNone => Get("Cli_Volumes_None");
        public static string CliVolumesColumnVolume => Get("Cli_Volumes_ColumnVolume");
        public static string CliVolumesColumnFileSystem => Get("Cli_Volumes_ColumnFileSystem");
        public static string CliVolumesColumnSize => Get("Cli_Volumes_ColumnSize");
        public static string CliVolumesColumnUsed => Get("Cli_Volumes_ColumnUsed");
        public static string CliVolumesColumnType => Get("Cli_Volumes_ColumnType");
        /// <summary>
        /// This heading differs from the shorter Used column only by key. Both are looked up
        /// independently, so a missing entry for one leaves the other unaffected.
        /// </summary>
        public static string CliVolumesColumnUsedBlockMap => Get("Cli_Volumes_ColumnUsedBlockMap");
        public static string CliVolumesMapAvailable => Get("Cli_Volumes_MapAvailable");
        /// <summary>
        /// fileSystem is {0}. A null name prints as nothing rather than throwing, because
        /// string.Format turns null arguments into empty text.
        /// </summary>
        public static string CliVolumesMapUnavailable(string fileSystem) => Format("Cli_Volumes_MapUnavailable", fileSystem);
        public static string CliVolumesSummaryNote => Get("Cli_Volumes_SummaryNote");
        /// <summary>
        /// kind arrives as text, not as an enum value. Any translation of the kind name must
        /// therefore happen before this call; the suffix template only wraps whatever string it
        /// receives.
        /// </summary>
        public static string CliVolumesReadOnlySuffix(string kind) => Format("Cli_Volumes_ReadOnlySuffix", kind);

        /// <summary>
        /// The VolumeKind properties give one key per kind but never take the kind as a value.
        /// Mapping a kind to the right property is done by the reader; PartitionRoleName, by
        /// contrast, switches on its enum itself.
        /// </summary>
        public static string VolumeKindFixed => Get("VolumeKind_Fixed");
        public static string VolumeKindRemovable => Get("VolumeKind_Removable");
        public static string VolumeKindNetwork => Get("VolumeKind_Network");
        public static string VolumeKindOptical => Get("VolumeKind_Optical");
        public static string VolumeKindRamDisk => Get("VolumeKind_RamDisk");
        /// <summary>
        /// The unknown-kind text is an ordinary lookup, not a fallback used by the other kind
        /// properties. If a kind key is missing, Get returns that kind's bracketed key instead of
        /// this text.
        /// </summary>
        public static string VolumeKindUnknown => Get("VolumeKind_Unknown");
        public static string VolumeKindSystem => Get("VolumeKind_System");
        public static string CliVolumesColumnImageBackup => Get("Cli_Volumes_ColumnImageBackup");

        /// <summary>
        /// Why a volume is left out, as a message for the person at the machine.
        /// </summary>
        public static string Exclusion(Volumes.VolumeExclusionReason reason)
            => Get(reason switch
            {
                Volumes.VolumeExclusionReason.NotBackedByPhysicalDisk => "Exclusion_NotBackedByPhysicalDisk",
                Volumes.VolumeExclusionReason.VirtualDisk => "Exclusion_VirtualDisk",
                Volumes.VolumeExclusionReason.Network => "Exclusion_Network",
                Volumes.VolumeExclusionReason.Optical => "Exclusion_Optical",
                Volumes.VolumeExclusionReason.NoFileSystem => "Exclusion_NoFileSystem",
                _ => "Exclusion_None",
            });
        /// <summary>
        /// eligible, total and size fill {0}, {1} and {2}, so eligible 3, total 5 and size "120 GB"
        /// reach the template in that order. The counts are boxed ints formatted in Culture. A
        /// translation that writes {0:N0} would print 1234 as 1,234 under en-US and as 1.234 under
        /// de-DE.
        /// </summary>
        public static string CliVolumesSummaryEligible(int eligible, int total, string size) => Format("Cli_Volumes_SummaryEligible", eligible, total, size);
        /// <summary>
        /// skipped arrives as a bare int, not as a plural phrase. Any singular or plural wording
        /// for it must come from the template itself.
        /// </summary>
        public static string CliVolumesSummarySkipped(int skipped) => Format("Cli_Volumes_SummarySkipped", skipped);

        /// <summary>
        /// The none text is a plain lookup. Showing it instead of an empty table is a choice made
        /// by the code that reads this property.
        /// </summary>
        public static string CliDisksNone => Get("Cli_Disks_None");
        public static string CliDisksNoPartitionTable => Get("Cli_Disks_NoPartitionTable");
        /// <summary>
        /// size is already text. Its unit and rounding were fixed by whoever produced it, and
        /// Culture here affects only the words around it.
        /// </summary>
        public static string CliDisksUnallocated(string size) => Format("Cli_Disks_Unallocated", size);
        public static string CliDisksInvisibleAsVolume => Get("Cli_Disks_InvisibleAsVolume");
        public static string CliDisksRemovable => Get("Cli_Disks_Removable");
        /// <summary>
        /// disks, partitions and bootCritical become {0}, {1} and {2}, so 2 disks, 5 partitions and
        /// 1 boot-critical partition are substituted as 2, 5 and 1. Swapping two parameters in this
        /// signature would swap the numbers in every translation.
        /// </summary>
        public static string CliDisksSummary(int disks, int partitions, int bootCritical) => Format("Cli_Disks_Summary", disks, partitions, bootCritical);

        /// <summary>
        /// The switch picks a key and Get looks it up once. Any role without an arm, including a
        /// value cast from an undefined number, falls to PartitionRole_Unknown, so a newly added
        /// role is shown as unknown until it gets its own arm and resource entry.
        /// </summary>
        public static string PartitionRoleName(Volumes.PartitionRole role) => Get(role switch
        {
            Volumes.PartitionRole.EfiSystem => "PartitionRole_EfiSystem",
            Volumes.PartitionRole.MicrosoftReserved => "PartitionRole_MicrosoftReserved",
            Volumes.PartitionRole.BasicData => "PartitionRole_BasicData",
            Volumes.PartitionRole.WindowsRecovery => "PartitionRole_WindowsRecovery",
            Volumes.PartitionRole.DynamicDisk => "PartitionRole_DynamicDisk",
            _ => "PartitionRole_Unknown",
        });

        /// <summary>
        /// Usage texts take no arguments. Everything they show comes from the resource entry for
        /// the current culture or from one of its fallbacks.
        /// </summary>
        public static string CliSnapshotUsage => Get("Cli_Snapshot_Usage");
        /// <summary>
        /// input is placed as {0} exactly as received; it is neither trimmed nor quoted here. A
        /// value with surrounding spaces therefore shows those spaces.
        /// </summary>
        public static string CliSnapshotVolumeNotFound(string input) => Format("Cli_Snapshot_VolumeNotFound", input);
        public static string CliSnapshotNeedsElevation => Get("Cli_Snapshot_NeedsElevation");
        /// <summary>
        /// volume is text for {0}. The same string can come from any source, since nothing here
        /// checks that it names an existing volume.
        /// </summary>
        public static string CliSnapshotTitle(string volume) => Format("Cli_Snapshot_Title", volume);
        public static string CliSnapshotSupported => Get("Cli_Snapshot_Supported");
        public static string CliSnapshotNotSupported => Get("Cli_Snapshot_NotSupported");
        /// <summary>
        /// duration is preformatted text. This method neither measures nor rounds time, so the
        /// precision shown is the precision the caller chose.
        /// </summary>
        public static string CliSnapshotCreated(string duration) => Format("Cli_Snapshot_Created", duration);
        public static string CliSnapshotDevice => Get("Cli_Snapshot_Device");
        public static string CliSnapshotId => Get("Cli_Snapshot_Id");
        public static string CliSnapshotTaken => Get("Cli_Snapshot_Taken");
        /// <summary>
        /// size is text for {0}. Only the template, not the size string, follows Culture here.
        /// </summary>
        public static string CliSnapshotReadOk(string size) => Format("Cli_Snapshot_ReadOk", size);
        public static string CliSnapshotNtfsFound => Get("Cli_Snapshot_NtfsFound");
        /// <summary>
        /// bytesPerSector, sectorsPerCluster and bytesPerCluster fill {0} to {2}. For 512-byte
        /// sectors and 8 sectors per cluster the values are 512, 8 and 4096, because 512 × 8 =
        /// 4096. This method prints all three as given and does not check that relation.
        /// </summary>
        public static string CliSnapshotNtfsGeometry(int bytesPerSector, int sectorsPerCluster, int bytesPerCluster) => Format("Cli_Snapshot_NtfsGeometry", bytesPerSector, sectorsPerCluster, bytesPerCluster);
        /// <summary>
        /// size is text at {0}; mftCluster and mftOffset are longs at {1} and {2}. With 4096-byte
        /// clusters, cluster 786432 corresponds to offset 3221225472. The two numbers are passed
        /// separately and are not reconciled here.
        /// </summary>
        public static string CliSnapshotNtfsVolume(string size, long mftCluster, long mftOffset) => Format("Cli_Snapshot_NtfsVolume", size, mftCluster, mftOffset);
        public static string CliSnapshotNotNtfs => Get("Cli_Snapshot_NotNtfs");
        /// <summary>
        /// Released, AutoReleaseNote and PersistentWarning are independent lookups. Which of them
        /// appear together is decided by the code that reads them.
        /// </summary>
        public static string CliSnapshotReleased => Get("Cli_Snapshot_Released");
        public static string CliSnapshotAutoReleaseNote => Get("Cli_Snapshot_AutoReleaseNote");
        public static string CliSnapshotPersistentWarning => Get("Cli_Snapshot_PersistentWarning");

        public static string CliUsageUsage => Get("Cli_Usage_Usage");
        /// <summary>
        /// volume is {0}. Like the other title members, it returns a single formatted line and adds
        /// no separator or blank line.
        /// </summary>
        public static string CliUsageTitle(string volume) => Format("Cli_Usage_Title", volume);
        /// <summary>
        /// fileSystem names whatever file system was found, as {0}. The test that led to this
        /// message is not made here.
        /// </summary>
        public static string CliUsageNotNtfs(string fileSystem) => Format("Cli_Usage_NotNtfs", fileSystem);
        public static string CliUsageSnapshotTaken(string duration) => Format("Cli_Usage_SnapshotTaken", duration);
        /// <summary>
        /// recordSize and fragments are ints at {0} and {1}. With a plain placeholder an int prints
        /// without group separators, so 1024 stays 1024 in every culture; grouping appears only if
        /// the template asks for it, for example with {0:N0}.
        /// </summary>
        public static string CliUsageMftRead(int recordSize, int fragments) => Format("Cli_Usage_MftRead", recordSize, fragments);
        public static string CliUsageMapRead(string duration) => Format("Cli_Usage_MapRead", duration);
        public static string CliUsageAllocated => Get("Cli_Usage_Allocated");
        public static string CliUsageFree => Get("Cli_Usage_Free");
        /// <summary>
        /// count is an int at {0}, the number of regions as the caller counted them.
        /// </summary>
        public static string CliUsageRegions(int count) => Format("Cli_Usage_Regions", count);
        /// <summary>
        /// reported, measured and difference are three strings prepared in advance. Nothing here
        /// derives the difference from the other two, so inconsistent inputs are printed
        /// inconsistently.
        /// </summary>
        public static string CliUsageCrossCheck(string reported, string measured, string difference) => Format("Cli_Usage_CrossCheck", reported, measured, difference);
        public static string CliUsageCrossCheckOk => Get("Cli_Usage_CrossCheckOk");
        /// <summary>
        /// Ok, More and Off are alternative verdicts for the cross-check line, each a separate key.
        /// Choosing one is done by the reader.
        /// </summary>
        public static string CliUsageCrossCheckMore => Get("Cli_Usage_CrossCheckMore");
        public static string CliUsageCrossCheckOff => Get("Cli_Usage_CrossCheckOff");
        /// <summary>
        /// read, total, skipped and percent arrive as text for {0} to {3}. A percentage is neither
        /// multiplied nor suffixed here, so any percent sign must come from the caller or from the
        /// template.
        /// </summary>
        public static string CliUsageSaving(string read, string total, string skipped, string percent) => Format("Cli_Usage_Saving", read, total, skipped, percent);

        public static string CliScanUsage => Get("Cli_Scan_Usage");
        public static string CliScanTitle(string volume) => Format("Cli_Scan_Title", volume);
        /// <summary>
        /// toRead and blockSize are both text, so a block size of 4 MiB reaches the template in
        /// whatever unit the caller already chose.
        /// </summary>
        public static string CliScanPlan(string toRead, string blockSize) => Format("Cli_Scan_Plan", toRead, blockSize);
        /// <summary>
        /// The five arguments map to {0} to {4} in parameter order. Templates refer to positions,
        /// not names, so reordering parameters in this signature would swap values in every
        /// translation without any error.
        /// </summary>
        public static string CliScanProgress(string percent, string read, string total, string speed, string remaining) => Format("Cli_Scan_Progress", percent, read, total, speed, remaining);
        public static string CliScanInterrupted => Get("Cli_Scan_Interrupted");
        /// <summary>
        /// bytes, duration and speed are text. A speed already computed as bytes divided by seconds
        /// is printed as given; no division happens here.
        /// </summary>
        public static string CliScanDone(string bytes, string duration, string speed) => Format("Cli_Scan_Done", bytes, duration, speed);
        public static string CliScanBlocks => Get("Cli_Scan_Blocks");
        public static string CliScanDistinct => Get("Cli_Scan_Distinct");
        public static string CliScanAllZero => Get("Cli_Scan_AllZero");
        /// <summary>
        /// unique, read, saved and ratio fill {0} to {3}. The ratio arrives as a string, so its
        /// number of decimals is fixed before this call.
        /// </summary>
        public static string CliScanDedup(string unique, string read, string saved, string ratio) => Format("Cli_Scan_Dedup", unique, read, saved, ratio);
        /// <summary>
        /// The dedup line and DedupNone are alternatives. Nothing here compares unique with read to
        /// choose between them.
        /// </summary>
        public static string CliScanDedupNone => Get("Cli_Scan_DedupNone");
        public static string CliScanNoMap => Get("Cli_Scan_NoMap");
        public static string CliScanStored => Get("Cli_Scan_Stored");
        public static string CliScanIncompressible => Get("Cli_Scan_Incompressible");
        /// <summary>
        /// stored, read, ratio and percent fill {0} to {3}, all of them text.
        /// </summary>
        public static string CliScanTotal(string stored, string read, string ratio, string percent) => Format("Cli_Scan_Total", stored, read, ratio, percent);
        public static string CliScanNoCompression => Get("Cli_Scan_NoCompression");

        /// <summary>
        /// The init usage text, like every usage text, is one lookup per read; no part of it is
        /// assembled here.
        /// </summary>
        public static string CliInitUsage => Get("Cli_Init_Usage");
        /// <summary>
        /// folder is text for {0}, so paths show with the separators they were given, for example
        /// backslashes on one platform and slashes on another.
        /// </summary>
        public static string CliInitDone(string folder) => Format("Cli_Init_Done", folder);
        public static string CliInitKeyWarning => Get("Cli_Init_KeyWarning");
        /// <summary>
        /// Prompt, repeat and mismatch are three plain lookups. The comparison of the two entries
        /// is not made in this class.
        /// </summary>
        public static string CliPassphrasePrompt => Get("Cli_Passphrase_Prompt");
        public static string CliPassphraseRepeat => Get("Cli_Passphrase_Repeat");
        public static string CliPassphraseMismatch => Get("Cli_Passphrase_Mismatch");
        public static string CliPassphraseRemembered => Get("Cli_Passphrase_Remembered");

        public static string CliCompactUsage => Get("Cli_Compact_Usage");
        /// <summary>
        /// repository is text for {0}. Any path or address form is accepted.
        /// </summary>
        public static string CliCompactTitle(string repository) => Format("Cli_Compact_Title", repository);
        public static string CliCompactPacks => Get("Cli_Compact_Packs");
        public static string CliCompactDeadBlocks => Get("Cli_Compact_DeadBlocks");
        public static string CliCompactEmpty => Get("Cli_Compact_Empty");
        /// <summary>
        /// Rewrite and Punch are separate labels read by key. Neither carries a count, so figures
        /// shown beside them come from other members.
        /// </summary>
        public static string CliCompactRewrite => Get("Cli_Compact_Rewrite");
        public static string CliCompactPunch => Get("Cli_Compact_Punch");
        public static string CliCompactDiskUntested => Get("Cli_Compact_DiskUntested");
        public static string CliCompactNothing => Get("Cli_Compact_Nothing");
        /// <summary>
        /// freed and moved are preformatted sizes for {0} and {1}. Nothing here checks that freed
        /// is at least zero or that moved fits anywhere.
        /// </summary>
        public static string CliCompactWouldFree(string freed, string moved) => Format("Cli_Compact_WouldFree", freed, moved);
        public static string CliCompactDryRun => Get("Cli_Compact_DryRun");
        /// <summary>
        /// done and total are ints at {0} and {1}, and moved is text at {2}. With done 3 and total
        /// 10 the template receives 3 and 10 and forms no fraction or percentage of its own.
        /// </summary>
        public static string CliCompactProgress(int done, int total, string moved) => Format("Cli_Compact_Progress", done, total, moved);
        public static string CliCompactInterrupted => Get("Cli_Compact_Interrupted");
        /// <summary>
        /// freed is text at {0} and packs a bare int at {1}. Unlike the members further down that
        /// call Resources.Format.Files, no plural phrase is built for this count.
        /// </summary>
        public static string CliCompactDone(string freed, int packs) => Format("Cli_Compact_Done", freed, packs);
        public static string CliCompactMoved => Get("Cli_Compact_Moved");
        public static string CliCompactDropped => Get("Cli_Compact_Dropped");
        public static string CliCompactPunched => Get("Cli_Compact_Punched");
        /// <summary>
        /// pack and reason are both text. reason is inserted verbatim, braces included, and is
        /// never parsed as a format string, so an exception message with braces cannot break the
        /// call.
        /// </summary>
        public static string CliCompactPunchFailed(string pack, string reason) => Format("Cli_Compact_PunchFailed", pack, reason);
        public static string CliCompactVerifyHint => Get("Cli_Compact_VerifyHint");

        public static string CliPruneUsage => Get("Cli_Prune_Usage");
        public static string CliPruneNoRule => Get("Cli_Prune_NoRule");
        /// <summary>
        /// repository is text for {0}.
        /// </summary>
        public static string CliPruneTitle(string repository) => Format("Cli_Prune_Title", repository);
        public static string CliPruneNothing => Get("Cli_Prune_Nothing");
        /// <summary>
        /// deleted and kept are independent ints at {0} and {1}. Their sum is not checked against
        /// any total.
        /// </summary>
        public static string CliPruneSummary(int deleted, int kept) => Format("Cli_Prune_Summary", deleted, kept);
        /// <summary>
        /// id and what fill {0} and {1}, both as text.
        /// </summary>
        public static string CliPruneProtected(string id, string what) => Format("Cli_Prune_Protected", id, what);
        public static string CliPruneDryRun => Get("Cli_Prune_DryRun");
        /// <summary>
        /// count is an int at {0} inside a confirmation question. This member only builds the
        /// question; reading and checking the answer happen outside this class.
        /// </summary>
        public static string CliPruneConfirm(int count) => Format("Cli_Prune_Confirm", count);
        /// <summary>
        /// points and files are separate counts at {0} and {1}, printed raw rather than as plural
        /// phrases.
        /// </summary>
        public static string CliPruneDone(int points, int files) => Format("Cli_Prune_Done", points, files);
        /// <summary>
        /// blocks is an int at {0}.
        /// </summary>
        public static string CliPruneSpaceNote(int blocks) => Format("Cli_Prune_SpaceNote", blocks);

        public static string CliPassphraseUsage => Get("Cli_Passphrase_Usage");
        public static string CliPassphraseCurrent => Get("Cli_Passphrase_Current");
        public static string CliPassphraseNew => Get("Cli_Passphrase_New");
        /// <summary>
        /// repository is text for {0}. The changed and changed-note texts are separate lookups, so
        /// either may be shown alone.
        /// </summary>
        public static string CliPassphraseChanged(string repository) => Format("Cli_Passphrase_Changed", repository);
        public static string CliPassphraseChangedNote => Get("Cli_Passphrase_ChangedNote");

        public static string CliBackupFilesUsage => Get("Cli_BackupFiles_Usage");
        /// <summary>
        /// folder and repository fill {0} and {1}, source before destination.
        /// </summary>
        public static string CliBackupFilesTitle(string folder, string repository) => Format("Cli_BackupFiles_Title", folder, repository);
        /// <summary>
        /// percent, done and total are ints and read is text. A percent of 42 prints as 42, and the
        /// template decides how to mark it as a percentage.
        /// </summary>
        public static string CliBackupFilesProgress(int percent, int done, int total, string read) => Format("Cli_BackupFiles_Progress", percent, done, total, read);
        /// <summary>
        /// files goes through Resources.Format.Files before substitution, so {0} receives the text
        /// that call returns rather than the number. Inside this class the bare name Format means
        /// the Format method, which is why the type is written with its Resources prefix.
        /// </summary>
        public static string CliBackupFilesDone(int files, string read, string stored, string elapsed) => Format("Cli_BackupFiles_Done", Resources.Format.Files(files), read, stored, elapsed);
        /// <summary>
        /// Because {0} receives a string here, a numeric format specifier in a translation, such as
        /// {0:N0}, has no effect: strings ignore format strings in string.Format.
        /// </summary>
        public static string CliBackupFilesSkipped(int count) => Format("Cli_BackupFiles_Skipped", Resources.Format.Files(count));
        /// <summary>
        /// The count is turned into a files phrase first, exactly as for the skipped message. The
        /// two members differ only in key.
        /// </summary>
        public static string BackupFilesCloudOnly(int count) => Format("BackupFiles_CloudOnly", Resources.Format.Files(count));
        /// <summary>
        /// folder is text for {0}.
        /// </summary>
        public static string CliBackupFilesNoVolume(string folder) => Format("Cli_BackupFiles_NoVolume", folder);
        /// <summary>
        /// BlocksOne, BlocksFew and BlocksMany format the same long count under three keys. This
        /// class does not choose among them, so whoever calls them picks the form that suits the
        /// count in the current language.
        /// </summary>
        public static string BlocksOne(long count) => Format("Blocks_One", count);
        public static string BlocksFew(long count) => Format("Blocks_Few", count);
        /// <summary>
        /// count is a long, so a block total such as 5000000000 prints in full rather than being
        /// cut to the int range.
        /// </summary>
        public static string BlocksMany(long count) => Format("Blocks_Many", count);

        /// <summary>
        /// The Files, Partitions and Points triples follow the Blocks pattern with int counts. The
        /// same value becomes {0} in every form, and only the key differs, so even the one form
        /// receives the number.
        /// </summary>
        public static string FilesOne(int count) => Format("Files_One", count);
        public static string FilesFew(int count) => Format("Files_Few", count);
        public static string FilesMany(int count) => Format("Files_Many", count);
        public static string PartitionsOne(int count) => Format("Partitions_One", count);
        public static string PartitionsFew(int count) => Format("Partitions_Few", count);
        public static string PartitionsMany(int count) => Format("Partitions_Many", count);
        /// <summary>
        /// The Points forms also take the count as {0}. A template that omits {0} simply leaves the
        /// number out; that is not an error.
        /// </summary>
        public static string PointsOne(int count) => Format("Points_One", count);
        public static string PointsFew(int count) => Format("Points_Few", count);
        public static string PointsMany(int count) => Format("Points_Many", count);

        public static string CliRestoreFilesUsage => Get("Cli_RestoreFiles_Usage");
        /// <summary>
        /// id is text for {0}.
        /// </summary>
        public static string CliRestoreFilesNoSnapshot(string id) => Format("Cli_RestoreFiles_NoSnapshot", id);
        /// <summary>
        /// id, source, a files phrase and size fill {0} to {3}. The count is converted by
        /// Resources.Format.Files first, so position {2} holds text, not a number.
        /// </summary>
        public static string CliRestoreFilesListing(string id, string source, int files, string size) => Format("Cli_RestoreFiles_Listing", id, source, Resources.Format.Files(files), size);
        /// <summary>
        /// The files phrase comes first at {0}, followed by size, target and elapsed. The parameter
        /// order here therefore differs from the substitution order, because files is the first
        /// parameter and is also converted.
        /// </summary>
        public static string CliRestoreFilesDone(int files, string size, string target, string elapsed) => Format("Cli_RestoreFiles_Done", Resources.Format.Files(files), size, target, elapsed);

        public static string CliRescueMediaUsage => Get("Cli_RescueMedia_Usage");
        /// <summary>
        /// disk is text for {0}.
        /// </summary>
        public static string CliRescueMediaTitle(string disk) => Format("Cli_RescueMedia_Title", disk);
        public static string CliRescueMediaImage(string path) => Format("Cli_RescueMedia_Image", path);
        /// <summary>
        /// needed and actual are preformatted sizes. The comparison that led to this message is not
        /// made here.
        /// </summary>
        public static string CliRescueMediaTooSmall(string needed, string actual) => Format("Cli_RescueMedia_TooSmall", needed, actual);
        /// <summary>
        /// disk and used fill {0} and {1}.
        /// </summary>
        public static string CliRescueMediaDiskHasData(string disk, string used) => Format("Cli_RescueMedia_DiskHasData", disk, used);
        public static string CliRescueMediaNoKey => Get("Cli_RescueMedia_NoKey");
        public static string CliRescueMediaKeyReady => Get("Cli_RescueMedia_KeyReady");
        public static string CliRescueMediaKeyReplaced => Get("Cli_RescueMedia_KeyReplaced");
        public static string CliRescueMediaInterrupted => Get("Cli_RescueMedia_Interrupted");
        /// <summary>
        /// disk is text for {0}.
        /// </summary>
        public static string CliRescueMediaDone(string disk) => Format("Cli_RescueMedia_Done", disk);
        public static string CliRescueMediaIsoTitle(string path) => Format("Cli_RescueMedia_IsoTitle", path);
        /// <summary>
        /// path and size fill {0} and {1}. IsoExists takes the same two arguments under its own
        /// key, so the two messages can word them differently.
        /// </summary>
        public static string CliRescueMediaIsoDone(string path, string size) => Format("Cli_RescueMedia_IsoDone", path, size);
        public static string CliRescueMediaIsoTryIt => Get("Cli_RescueMedia_IsoTryIt");
        public static string CliRescueMediaIsoExists(string path, string size) => Format("Cli_RescueMedia_IsoExists", path, size);
        /// <summary>
        /// needed and free are text for {0} and {1}.
        /// </summary>
        public static string CliRescueMediaIsoNoRoom(string needed, string free) => Format("Cli_RescueMedia_IsoNoRoom", needed, free);
        public static string CliRescueMediaIsoNeedsForce => Get("Cli_RescueMedia_IsoNeedsForce");

        /// <summary>
        /// Unlike PartitionRoleName, each arm calls Get itself instead of choosing a key for a
        /// single shared call; the result is the same. Any step value without an arm, whatever its
        /// name, gets the RescueMedia_Step_Done text, so a newly added step reads as finished until
        /// it has its own arm.
        /// </summary>
        public static string RescueMediaStepName(Platform.RescueMediaStep step) => step switch
        {
            Platform.RescueMediaStep.Partitioning => Get("RescueMedia_Step_Partitioning"),
            Platform.RescueMediaStep.ApplyingImage => Get("RescueMedia_Step_ApplyingImage"),
            Platform.RescueMediaStep.WritingBootLoader => Get("RescueMedia_Step_WritingBootLoader"),
            Platform.RescueMediaStep.WritingKey => Get("RescueMedia_Step_WritingKey"),
            Platform.RescueMediaStep.Verifying => Get("RescueMedia_Step_Verifying"),
            _ => Get("RescueMedia_Step_Done"),
        };
        public static string CliRescueKeyUsage => Get("Cli_RescueKey_Usage");
        public static string CliRescueKeyListUsage => Get("Cli_RescueKey_ListUsage");
        public static string CliRescueKeyRevokeUsage => Get("Cli_RescueKey_RevokeUsage");
        /// <summary>
        /// count is an int at {0}. A count of 0 still formats this title; the separate ListEmpty
        /// text exists as an alternative for that case.
        /// </summary>
        public static string CliRescueKeyListTitle(int count) => Format("Cli_RescueKey_ListTitle", count);
        /// <summary>
        /// Each call builds one row. id, label and created are all text, so created carries
        /// whatever date pattern the caller used, not necessarily Culture's.
        /// </summary>
        public static string CliRescueKeyListRow(string id, string label, string created) => Format("Cli_RescueKey_ListRow", id, label, created);
        public static string CliRescueKeyListEmpty => Get("Cli_RescueKey_ListEmpty");
        public static string CliRescueKeyRevokeHint => Get("Cli_RescueKey_RevokeHint");
        /// <summary>
        /// id is {0}. Revoked and NotFound take the same single argument under different keys.
        /// </summary>
        public static string CliRescueKeyRevoked(string id) => Format("Cli_RescueKey_Revoked", id);
        public static string CliRescueKeyNotFound(string id) => Format("Cli_RescueKey_NotFound", id);
        public static string CliRescueKeyPinPrompt => Get("Cli_RescueKey_PinPrompt");
        public static string CliRescueKeyPinRepeat => Get("Cli_RescueKey_PinRepeat");
        public static string CliRunDuePreparingRescue => Get("Cli_RunDue_PreparingRescue");
        public static string CliRunDueRescueReady => Get("Cli_RunDue_RescueReady");
        /// <summary>
        /// reason is text for {0}, inserted without changes.
        /// </summary>
        public static string CliRunDueRescueSkipped(string reason) => Format("Cli_RunDue_RescueSkipped", reason);

        public static string ErrorEncryptAlreadyEncrypted => Get("Error_Encrypt_AlreadyEncrypted");
        /// <summary>
        /// needed and free are preformatted sizes for {0} and {1}.
        /// </summary>
        public static string ErrorEncryptNoRoom(string needed, string free) => Format("Error_Encrypt_NoRoom", needed, free);
        public static string ErrorEncryptSourceDamaged => Get("Error_Encrypt_SourceDamaged");
        /// <summary>
        /// name is text for {0}.
        /// </summary>
        public static string ErrorEncryptBrokenRestorePoint(string name) => Format("Error_Encrypt_BrokenRestorePoint", name);
        public static string ErrorEncryptCopyBroken => Get("Error_Encrypt_CopyBroken");
        public static string GuiNewBackupNoPassphrase => Get("Gui_NewBackup_NoPassphrase");
        public static string GuiNewBackupNoPassphraseWarning => Get("Gui_NewBackup_NoPassphraseWarning");
        /// <summary>
        /// volumes is a single string for {0}, so a list of several volumes must be joined before
        /// it reaches this call.
        /// </summary>
        public static string GuiNewBackupNoPassphraseBitLocker(string volumes) => Format("Gui_NewBackup_NoPassphrase_BitLocker", volumes);
        public static string GuiBackupCreatedUnencrypted => Get("Gui_Backup_CreatedUnencrypted");
        public static string CliInitNoEncryptionWarning => Get("Cli_Init_NoEncryption_Warning");
        public static string CliInitNoEncryptionKept => Get("Cli_Init_NoEncryption_Kept");
        public static string CliInitNoEncryptionWord => Get("Cli_Init_NoEncryption_Word");
        /// <summary>
        /// expected is the exact word the person must type, shown through {0}. Comparing the typed
        /// answer with it is not done here.
        /// </summary>
        public static string CliInitNoEncryptionConfirm(string expected) => Format("Cli_Init_NoEncryption_Confirm", expected);
        public static string CliInitNoEncryptionCancelled => Get("Cli_Init_NoEncryption_Cancelled");
        /// <summary>
        /// path is {0}. The unencrypted and the ordinary done texts are separate keys with the same
        /// shape of argument.
        /// </summary>
        public static string CliInitDoneUnencrypted(string path) => Format("Cli_Init_Done_Unencrypted", path);
        public static string GuiRescueMediaNoStorageYet => Get("Gui_RescueMedia_NoStorageYet");
        public static string GuiRescueMediaNotStorage => Get("Gui_RescueMedia_NotStorage");
        public static string GuiRescueMediaOwnImage => Get("Gui_RescueMedia_OwnImage");
        public static string GuiRescueMediaPreparing => Get("Gui_RescueMedia_Preparing");
        /// <summary>
        /// percent is an int at {0}. Preparing, writing and verifying each use their own key with
        /// the same single int.
        /// </summary>
        public static string GuiRescueMediaPreparingPercent(int percent) => Format("Gui_RescueMedia_PreparingPercent", percent);
        public static string GuiRescueMediaWritingPercent(int percent) => Format("Gui_RescueMedia_WritingPercent", percent);
        public static string GuiRescueMediaVerifyingPercent(int percent) => Format("Gui_RescueMedia_VerifyingPercent", percent);
        public static string GuiRescueMediaDoneHeading => Get("Gui_RescueMedia_DoneHeading");
        /// <summary>
        /// The file and disk done headings are separate lookups.
        /// </summary>
        public static string GuiRescueMediaFileDoneHeading => Get("Gui_RescueMedia_FileDoneHeading");
        public static string GuiRescueMediaDoneHowToStart => Get("Gui_RescueMedia_DoneHowToStart");
        public static string GuiRescueMediaImageFailed => Get("Gui_RescueMedia_ImageFailed");
        public static string GuiRescueMediaNoKeyRoom => Get("Gui_RescueMedia_NoKeyRoom");
        public static string GuiRescueMediaNewKeyHeading => Get("Gui_RescueMedia_NewKeyHeading");
        public static string GuiRescueMediaNewKeyNote => Get("Gui_RescueMedia_NewKeyNote");
        public static string GuiRescueMediaFileCannotCarryKey => Get("Gui_RescueMedia_FileCannotCarryKey");

        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string ErrorRescueImageMissing(string path) => Format("Error_Rescue_ImageMissing", path);
        /// <summary>
        /// where is text for {0}; it names whatever location the caller supplies.
        /// </summary>
        public static string ErrorRescueMediumVerifyFailed(string where) => Format("Error_Rescue_MediumVerifyFailed", where);
        /// <summary>
        /// volume is text for {0}.
        /// </summary>
        public static string ErrorRescueMediumVolumeBusy(string volume) => Format("Error_Rescue_MediumVolumeBusy", volume);
        /// <summary>
        /// boot and data are chars, so each appears as a single character at {0} and {1}; 'S'
        /// prints as S. A char has no culture-dependent form, so these two positions look the same
        /// in every language.
        /// </summary>
        public static string ErrorRescueMediumPartitionsMissing(char boot, char data) => Format("Error_Rescue_MediumPartitionsMissing", boot, data);
        /// <summary>
        /// number is an int at {0} and disk text at {1}.
        /// </summary>
        public static string ErrorRescueMediumSystemDisk(int number, string disk) => Format("Error_Rescue_MediumSystemDisk", number, disk);
        /// <summary>
        /// needed and available are text for {0} and {1}.
        /// </summary>
        public static string ErrorRescueMediumTooSmall(string needed, string available) => Format("Error_Rescue_MediumTooSmall", needed, available);

        /// <summary>
        /// url is inserted as {0} text, without encoding or shortening.
        /// </summary>
        public static string CliRescueImageAsking(string url) => Format("Cli_RescueImage_Asking", url);
        public static string CliRescueImageNoManifest => Get("Cli_RescueImage_NoManifest");
        /// <summary>
        /// version and size are both text, so the version string appears exactly as the caller
        /// formatted it.
        /// </summary>
        public static string CliRescueImageFound(string version, string size) => Format("Cli_RescueImage_Found", version, size);
        public static string CliRescueImageAlreadyHere(string path) => Format("Cli_RescueImage_AlreadyHere", path);
        /// <summary>
        /// percent is an int here, whereas the scan and backup progress members take it as text. A
        /// translation of this key can therefore format it, for example {0:D3} prints 7 as 007.
        /// </summary>
        public static string CliRescueImageDownloading(int percent) => Format("Cli_RescueImage_Downloading", percent);
        public static string CliRescueImageDone(string path) => Format("Cli_RescueImage_Done", path);
        public static string CliRescueImageVerified => Get("Cli_RescueImage_Verified");
        /// <summary>
        /// reason is text for {0}.
        /// </summary>
        public static string CliRescueImageFailed(string reason) => Format("Cli_RescueImage_Failed", reason);
        public static string CliRescueKeyDone(string folder) => Format("Cli_RescueKey_Done", folder);
        public static string CliRescueKeyWhy => Get("Cli_RescueKey_Why");
        /// <summary>
        /// repository and id fill {0} and {1}.
        /// </summary>
        public static string CliRescueKeyLostIt(string repository, string id) => Format("Cli_RescueKey_LostIt", repository, id);
        public static string CliRescueKeyPaperToo => Get("Cli_RescueKey_PaperToo");

        /// <summary>
        /// count is an int at {0}.
        /// </summary>
        public static string BackupEncodeRetries(int count) => Format("Backup_EncodeRetries", count);

        /// <summary>
        /// count is a long at {0} and size text at {1}.
        /// </summary>
        public static string BackupUnreadable(long count, string size) => Format("Backup_Unreadable", count, size);

        /// <summary>
        /// snapshots is an int at {0} and size text at {1}.
        /// </summary>
        public static string VerifyHoles(int snapshots, string size) => Format("Verify_Holes", snapshots, size);

        public static string RescueBackUpDisk => Get("Rescue_BackUpDisk");

        public static string RescueBackupSourceHeading => Get("Rescue_BackupSourceHeading");
        public static string RescueBackupSourceNote => Get("Rescue_BackupSourceNote");
        public static string RescueBackupTargetHeading => Get("Rescue_BackupTargetHeading");
        public static string RescueBackupTargetNone => Get("Rescue_BackupTargetNone");
        /// <summary>
        /// fileSystem and size fill {0} and {1}.
        /// </summary>
        public static string RescueBackupTargetDetail(string fileSystem, string size) => Format("Rescue_BackupTargetDetail", fileSystem, size);
        public static string RescueBackupRunning => Get("Rescue_BackupRunning");
        public static string RescueBackupNewStorage => Get("Rescue_BackupNewStorage");
        public static string RescueBackupDone => Get("Rescue_BackupDone");
        /// <summary>
        /// read, written, duration and where fill {0} to {3} in that order, all of them text.
        /// </summary>
        public static string RescueBackupDoneDetail(string read, string written, string duration, string where) => Format("Rescue_BackupDoneDetail", read, written, duration, where);
        public static string RescueBackupFailedTarget => Get("Rescue_BackupFailedTarget");
        public static string RescueBackupTargetLocked => Get("Rescue_BackupTargetLocked");
        public static string RecoveryHeading => Get("Recovery_Heading");
        public static string RecoveryNote => Get("Recovery_Note");
        public static string RecoveryWhyNote => Get("Recovery_WhyNote");
        public static string CliRecoveryUsage => Get("Cli_Recovery_Usage");
        public static string CliRecoveryReplaced => Get("Cli_Recovery_Replaced");
        /// <summary>
        /// repository is text for {0}.
        /// </summary>
        public static string CliRecoveryMissing(string repository) => Format("Cli_Recovery_Missing", repository);
        public static string CliRememberDiesWithDisk => Get("Cli_Remember_DiesWithDisk");
        public static string CliRememberUsage => Get("Cli_Remember_Usage");
        public static string CliForgetUsage => Get("Cli_Forget_Usage");
        public static string CliRememberNoStore => Get("Cli_Remember_NoStore");
        public static string CliRememberChecking => Get("Cli_Remember_Checking");
        /// <summary>
        /// repository is text for {0}. Remember and forget messages take the same argument under
        /// different keys.
        /// </summary>
        public static string CliRememberDone(string repository) => Format("Cli_Remember_Done", repository);
        public static string CliRememberRisk => Get("Cli_Remember_Risk");
        public static string CliRememberKeepACopy => Get("Cli_Remember_KeepACopy");
        public static string CliForgetDone(string repository) => Format("Cli_Forget_Done", repository);
        public static string CliForgetNothing(string repository) => Format("Cli_Forget_Nothing", repository);
        public static string CliPassphraseEmpty => Get("Cli_Passphrase_Empty");
        public static string CliBackupUsage => Get("Cli_Backup_Usage");
        /// <summary>
        /// volume and repository fill {0} and {1}, source before destination.
        /// </summary>
        public static string CliBackupTitle(string volume, string repository) => Format("Cli_Backup_Title", volume, repository);
        /// <summary>
        /// blocks is an int at {0}.
        /// </summary>
        public static string CliBackupKnown(int blocks) => Format("Cli_Backup_Known", blocks);
        /// <summary>
        /// The call spans two lines only for length. percent, read, written, speed and remaining
        /// still map to {0} through {4}.
        /// </summary>
        public static string CliBackupProgress(string percent, string read, string written, string speed, string remaining) => Format("Cli_Backup_Progress",
            percent, read, written, speed, remaining);
        public static string CliBackupDone(string id) => Format("Cli_Backup_Done", id);
        public static string CliBackupRead => Get("Cli_Backup_Read");
        public static string CliBackupWritten => Get("Cli_Backup_Written");
        public static string CliBackupNewBlocks => Get("Cli_Backup_NewBlocks");
        public static string CliBackupReusedBlocks => Get("Cli_Backup_ReusedBlocks");
        public static string CliBackupPacks => Get("Cli_Backup_Packs");
        /// <summary>
        /// duration, speed and written fill {0} to {2}.
        /// </summary>
        public static string CliBackupSummary(string duration, string speed, string written) => Format("Cli_Backup_Summary", duration, speed, written);
        public static string CliBackupInterrupted => Get("Cli_Backup_Interrupted");

        public static string CliSnapshotsUsage => Get("Cli_Snapshots_Usage");
        public static string CliSnapshotsNone => Get("Cli_Snapshots_None");
        /// <summary>
        /// disk is text at {0}, partition and count are ints at {1} and {2}, and bootable is text
        /// at {3}. A caller can pass CliSnapshotsDiskBootable there, or an empty string to print
        /// nothing in that place.
        /// </summary>
        public static string CliSnapshotsDisk(string disk, int partition, int count, string bootable) => Format("Cli_Snapshots_Disk", disk, partition, count, bootable);
        public static string CliSnapshotsDiskBootable => Get("Cli_Snapshots_DiskBootable");
        /// <summary>
        /// count is an int at {0} and size text at {1}.
        /// </summary>
        public static string CliSnapshotsSummary(int count, string size) => Format("Cli_Snapshots_Summary", count, size);
        public static string CliRepoDiscarded => Get("Cli_Repo_Discarded");

        public static string CliRestoreUsage => Get("Cli_Restore_Usage");
        /// <summary>
        /// id is text for {0}.
        /// </summary>
        public static string CliRestoreNotFound(string id) => Format("Cli_Restore_NotFound", id);
        public static string CliRestoreNone => Get("Cli_Restore_None");
        public static string CliRestoreExists(string path) => Format("Cli_Restore_Exists", path);
        /// <summary>
        /// snapshot and target fill {0} and {1}.
        /// </summary>
        public static string CliRestoreTitle(string snapshot, string target) => Format("Cli_Restore_Title", snapshot, target);
        /// <summary>
        /// volume, created, occupied and total fill {0} to {3}, all text; any date in created was
        /// formatted before this call.
        /// </summary>
        public static string CliRestoreSource(string volume, string created, string occupied, string total) => Format("Cli_Restore_Source", volume, created, occupied, total);
        /// <summary>
        /// percent, written, speed and remaining fill {0} to {3}.
        /// </summary>
        public static string CliRestoreProgress(string percent, string written, string speed, string remaining) => Format("Cli_Restore_Progress", percent, written, speed, remaining);
        public static string CliRestoreDone(string target) => Format("Cli_Restore_Done", target);
        public static string CliRestoreWritten => Get("Cli_Restore_Written");
        public static string CliRestoreFetched => Get("Cli_Restore_Fetched");
        public static string CliRestoreBlocks => Get("Cli_Restore_Blocks");
        public static string CliRestoreSummary(string duration, string speed) => Format("Cli_Restore_Summary", duration, speed);
        public static string CliRestoreInterrupted => Get("Cli_Restore_Interrupted");
        /// <summary>
        /// target is text for {0}.
        /// </summary>
        public static string CliRestoreMountHint(string target) => Format("Cli_Restore_MountHint", target);
        public static string CliRestoreRawHint => Get("Cli_Restore_RawHint");

        public static string CliRestoreVolumeTitle(string snapshot, string volume) => Format("Cli_Restore_VolumeTitle", snapshot, volume);
        /// <summary>
        /// volume, fileSystem, used and total fill {0} to {3}.
        /// </summary>
        public static string CliRestoreVolumeWarning(string volume, string fileSystem, string used, string total) => Format("Cli_Restore_VolumeWarning", volume, fileSystem, used, total);
        public static string CliRestoreNeedsForce => Get("Cli_Restore_NeedsForce");
        /// <summary>
        /// expected is the confirmation text at {0}. As an argument it is shown exactly as passed,
        /// even if it holds characters that mean something in a format template.
        /// </summary>
        public static string CliRestoreConfirm(string expected) => Format("Cli_Restore_Confirm", expected);
        public static string CliRestoreCancelled => Get("Cli_Restore_Cancelled");
        /// <summary>
        /// The refuse messages each take one volume string at {0}, except RefuseMounted, which adds
        /// a second argument.
        /// </summary>
        public static string CliRestoreRefuseSystem(string volume) => Format("Cli_Restore_RefuseSystem", volume);
        public static string CliRestoreRefuseRepository(string volume) => Format("Cli_Restore_RefuseRepository", volume);
        /// <summary>
        /// mountPoints is one string at {1}, so a list of mount points must be joined before it
        /// reaches here.
        /// </summary>
        public static string CliRestoreRefuseMounted(string target, string mountPoints) => Format("Cli_Restore_RefuseMounted", target, mountPoints);
        public static string CliRestoreRefuseFixedDisk(string volume) => Format("Cli_Restore_RefuseFixedDisk", volume);
        /// <summary>
        /// volume, size and needed fill {0} to {2}.
        /// </summary>
        public static string CliRestoreTooSmall(string volume, string size, string needed) => Format("Cli_Restore_TooSmall", volume, size, needed);
        public static string CliRestoreVolumeDone(string volume) => Format("Cli_Restore_VolumeDone", volume);
        public static string CliRestoreVolumeHint(string volume) => Format("Cli_Restore_VolumeHint", volume);

        public static string CliBackupDiskUsage => Get("Cli_BackupDisk_Usage");
        /// <summary>
        /// disk and repository fill {0} and {1}.
        /// </summary>
        public static string CliBackupDiskTitle(string disk, string repository) => Format("Cli_BackupDisk_Title", disk, repository);
        /// <summary>
        /// partitions becomes a phrase through Resources.Format.Partitions before substitution, so
        /// {0} holds that call's text for the count, not the bare number; size is {1}.
        /// </summary>
        public static string CliBackupDiskPartitions(int partitions, string size) => Format("Cli_BackupDisk_Partitions", Resources.Format.Partitions(partitions), size);
        /// <summary>
        /// index and count are ints at {0} and {1}, so showing "part 2 of 4" means passing 2 and 4.
        /// Nothing here adds one to index, so whether counting starts at 0 or 1 is up to the
        /// caller. role, size and kind follow as text.
        /// </summary>
        public static string CliBackupDiskPart(int index, int count, string role, string size, string kind) => Format("Cli_BackupDisk_Part", index, count, role, size, kind);
        /// <summary>
        /// id is {0}, and parts becomes a partitions phrase at {1}.
        /// </summary>
        public static string CliBackupDiskDone(string id, int parts) => Format("Cli_BackupDisk_Done", id, Resources.Format.Partitions(parts));

        public static string CliRestoreDiskUsage => Get("Cli_RestoreDisk_Usage");
        public static string CliRestoreDiskNone => Get("Cli_RestoreDisk_None");
        /// <summary>
        /// snapshot and disk fill {0} and {1}.
        /// </summary>
        public static string CliRestoreDiskTitle(string snapshot, string disk) => Format("Cli_RestoreDisk_Title", snapshot, disk);
        /// <summary>
        /// parts is one string, so a list of missing parts must be joined before this call.
        /// </summary>
        public static string CliRestoreDiskMissingParts(string parts) => Format("Cli_RestoreDisk_MissingParts", parts);
        /// <summary>
        /// index, count and partition are ints at {0} to {2}, and size is text at {3}. partition is
        /// a separate number from index, so part 1 of 2 may well be partition 3.
        /// </summary>
        public static string CliRestoreDiskPart(int index, int count, int partition, string size) => Format("Cli_RestoreDisk_Part", index, count, partition, size);
        /// <summary>
        /// disk is {0}, and parts becomes a partitions phrase at {1}.
        /// </summary>
        public static string CliRestoreDiskDone(string disk, int parts) => Format("Cli_RestoreDisk_Done", disk, Resources.Format.Partitions(parts));
        public static string CliRestoreDiskHint => Get("Cli_RestoreDisk_Hint");

        public static string CliRestoreDiskImageTitle(string snapshot, string image) => Format("Cli_RestoreDisk_ImageTitle", snapshot, image);
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string CliRestoreDiskImageExists(string path) => Format("Cli_RestoreDisk_ImageExists", path);
        /// <summary>
        /// image is {0}, parts becomes a partitions phrase at {1}, and size is {2}.
        /// </summary>
        public static string CliRestoreDiskImageDone(string image, int parts, string size) => Format("Cli_RestoreDisk_ImageDone", image, Resources.Format.Partitions(parts), size);
        public static string CliRestoreDiskImageHint => Get("Cli_RestoreDisk_ImageHint");
        /// <summary>
        /// image is text for {0}.
        /// </summary>
        public static string CliRestoreDiskImageNotVhd(string image) => Format("Cli_RestoreDisk_ImageNotVhd", image);

        /// <summary>
        /// Only FileSystem selects the file-system text. Every other kind, including any value
        /// added later, is named as raw.
        /// </summary>
        public static string PartitionBackupKindName(Repository.PartitionBackupKind kind) =>
            Get(kind == Repository.PartitionBackupKind.FileSystem ? "PartitionBackupKind_FileSystem" : "PartitionBackupKind_Raw");
        /// <summary>
        /// parts becomes a partitions phrase at {0}, and size is {1}.
        /// </summary>
        public static string CliSnapshotsDiskPoint(int parts, string size) => Format("Cli_Snapshots_DiskPoint", Resources.Format.Partitions(parts), size);

        public static string CliPartitionUsage => Get("Cli_Partition_Usage");
        /// <summary>
        /// argument is the text the person gave, shown unchanged at {0}.
        /// </summary>
        public static string CliPartitionBadDisk(string argument) => Format("Cli_Partition_BadDisk", argument);
        /// <summary>
        /// number is an int at {0}.
        /// </summary>
        public static string CliPartitionDiskNotFound(int number) => Format("Cli_Partition_DiskNotFound", number);
        public static string CliPartitionNoLayout(string snapshot) => Format("Cli_Partition_NoLayout", snapshot);
        public static string CliPartitionTitle(string snapshot, string disk) => Format("Cli_Partition_Title", snapshot, disk);
        /// <summary>
        /// disk, style and size fill {0} to {2}, all text.
        /// </summary>
        public static string CliPartitionSource(string disk, string style, string size) => Format("Cli_Partition_Source", disk, style, size);
        /// <summary>
        /// required and capacity are preformatted sizes for {0} and {1}.
        /// </summary>
        public static string CliPartitionNeeds(string required, string capacity) => Format("Cli_Partition_Needs", required, capacity);
        public static string CliPartitionCannotWrite => Get("Cli_Partition_CannotWrite");
        /// <summary>
        /// partitions is turned into a phrase by Resources.Format.Partitions, while volumes is a
        /// single string, so a list of volumes must already be joined.
        /// </summary>
        public static string CliPartitionWarning(string disk, int partitions, string volumes) => Format("Cli_Partition_Warning", disk, Resources.Format.Partitions(partitions), volumes);
        public static string CliPartitionWarningEmpty(string disk) => Format("Cli_Partition_WarningEmpty", disk);
        public static string CliPartitionNeedsForce => Get("Cli_Partition_NeedsForce");
        /// <summary>
        /// expected is the word to type, at {0}.
        /// </summary>
        public static string CliPartitionConfirm(string expected) => Format("Cli_Partition_Confirm", expected);
        public static string CliPartitionCancelled => Get("Cli_Partition_Cancelled");
        /// <summary>
        /// disk is {0}, and partitions becomes a phrase at {1}.
        /// </summary>
        public static string CliPartitionDone(string disk, int partitions) => Format("Cli_Partition_Done", disk, Resources.Format.Partitions(partitions));
        public static string CliPartitionHint => Get("Cli_Partition_Hint");

        /// <summary>
        /// The default arm names overlapping partitions. Any problem value without its own arm,
        /// including one cast from an undefined number, is therefore reported as an overlap, and a
        /// new problem kind needs an arm here to get an accurate message.
        /// </summary>
        public static string PartitionProblemName(Volumes.PartitionTableProblem problem) => Get(problem switch
        {
            Volumes.PartitionTableProblem.UnknownStyle => "Cli_Partition_ProblemUnknownStyle",
            Volumes.PartitionTableProblem.NoPartitions => "Cli_Partition_ProblemNoPartitions",
            Volumes.PartitionTableProblem.TargetTooSmall => "Cli_Partition_ProblemTargetTooSmall",
            Volumes.PartitionTableProblem.SectorSizeDiffers => "Cli_Partition_ProblemSectorSizeDiffers",
            Volumes.PartitionTableProblem.MisalignedPartition => "Cli_Partition_ProblemMisaligned",
            Volumes.PartitionTableProblem.TooManyMbrPartitions => "Cli_Partition_ProblemTooManyMbr",
            _ => "Cli_Partition_ProblemOverlapping",
        });

        public static string CliVerifyUsage => Get("Cli_Verify_Usage");
        /// <summary>
        /// repository is text for {0}.
        /// </summary>
        public static string CliVerifyTitle(string repository) => Format("Cli_Verify_Title", repository);
        public static string CliVerifyQuick => Get("Cli_Verify_Quick");
        /// <summary>
        /// problems is an int at {4}, after four text values, so with 3 problems the template
        /// receives 3 in the last position.
        /// </summary>
        public static string CliVerifyProgress(string percent, string read, string speed, string remaining, int problems) => Format("Cli_Verify_Progress", percent, read, speed, remaining, problems);
        public static string CliVerifyHealthy => Get("Cli_Verify_Healthy");
        public static string CliVerifyHealthyQuick => Get("Cli_Verify_HealthyQuick");
        /// <summary>
        /// problems is an int at {0}.
        /// </summary>
        public static string CliVerifyDamaged(int problems) => Format("Cli_Verify_Damaged", problems);
        /// <summary>
        /// rest is printed as given; nothing here derives it from a total.
        /// </summary>
        public static string CliVerifyMoreProblems(int rest) => Format("Cli_Verify_MoreProblems", rest);
        public static string CliVerifySnapshots => Get("Cli_Verify_Snapshots");
        public static string CliVerifyBlocksKnown => Get("Cli_Verify_BlocksKnown");
        public static string CliVerifyBlocksChecked => Get("Cli_Verify_BlocksChecked");
        public static string CliVerifyRead => Get("Cli_Verify_Read");
        /// <summary>
        /// blocks is an int at {0}.
        /// </summary>
        public static string CliVerifyOrphans(int blocks) => Format("Cli_Verify_Orphans", blocks);
        /// <summary>
        /// duration and speed fill {0} and {1}.
        /// </summary>
        public static string CliVerifySummary(string duration, string speed) => Format("Cli_Verify_Summary", duration, speed);
        public static string CliVerifyInterrupted => Get("Cli_Verify_Interrupted");

        /// <summary>
        /// Any kind not listed, including an undefined value, is shown as a broken block. A new
        /// kind needs its own arm to avoid that label.
        /// </summary>
        public static string VerifyProblemName(Repository.VerifyProblemKind kind) => Get(kind switch
        {
            Repository.VerifyProblemKind.BrokenSnapshot => "Cli_Verify_ProblemBrokenSnapshot",
            Repository.VerifyProblemKind.MissingBlock => "Cli_Verify_ProblemMissingBlock",
            Repository.VerifyProblemKind.MissingPack => "Cli_Verify_ProblemMissingPack",
            Repository.VerifyProblemKind.DamagedIndex => "Cli_Verify_ProblemDamagedIndex",
            _ => "Cli_Verify_ProblemBrokenBlock",
        });

        public static string VerifyIndexReadFromCopy => Get("Verify_IndexReadFromCopy");
        public static string VerifyIndexCopyDiffers => Get("Verify_IndexCopyDiffers");
        /// <summary>
        /// block is text for {0}.
        /// </summary>
        public static string ErrorCompactBlockBroken(string block) => Format("Error_Compact_BlockBroken", block);
        public static string ErrorRestoreFileNotInSnapshot(string path) => Format("Error_RestoreFile_NotInSnapshot", path);
        public static string ErrorRestoreFileOutside(string path) => Format("Error_RestoreFile_Outside", path);
        /// <summary>
        /// file and block fill {0} and {1}.
        /// </summary>
        public static string ErrorRestoreFileMissingBlock(string file, string block) => Format("Error_RestoreFile_MissingBlock", file, block);
        /// <summary>
        /// expected and actual are longs at {1} and {2}, for example 4096 and 1024. Their
        /// difference is not computed here.
        /// </summary>
        public static string ErrorRestoreFileTruncated(string file, long expected, long actual) => Format("Error_RestoreFile_Truncated", file, expected, actual);
        public static string ErrorRescueNoIsoFolder(string folder) => Format("Error_Rescue_NoIsoFolder", folder);
        /// <summary>
        /// tool, code and detail fill {0}, {1} and {2}. detail is inserted verbatim, so multi-line
        /// tool output keeps its line breaks inside the message.
        /// </summary>
        public static string ErrorRescueToolFailed(string tool, int code, string detail) => Format("Error_Rescue_ToolFailed", tool, code, detail);
        public static string ErrorRescueToolTimedOut(string tool) => Format("Error_Rescue_ToolTimedOut", tool);
        /// <summary>
        /// minimum is an int at {0}. The length check itself is not made here.
        /// </summary>
        public static string ErrorPinTooShort(int minimum) => Format("Error_PinTooShort", minimum);
        /// <summary>
        /// error is an int at {0}, and the template decides its base: 5 prints as 5 with {0}, and
        /// -1 prints as FFFFFFFF with {0:X8}, because hexadecimal formatting of an int shows its
        /// two's-complement bits.
        /// </summary>
        public static string ErrorSecretReadFailed(int error) => Format("Error_SecretReadFailed", error);
        public static string ErrorSecretWriteFailed(int error) => Format("Error_SecretWriteFailed", error);
        /// <summary>
        /// operatingSystem is text for {0}.
        /// </summary>
        public static string ErrorPlatformNotSupported(string operatingSystem) => Format("Error_PlatformNotSupported", operatingSystem);
        /// <summary>
        /// detail is text for {0}; the hint is a separate lookup that the reader may show after it.
        /// </summary>
        public static string ErrorSnapshotFailed(string detail) => Format("Error_SnapshotFailed", detail);
        public static string ErrorSnapshotFailedHint => Get("Error_SnapshotFailedHint");
        public static string ErrorEnumerateVolumesFailed => Get("Error_EnumerateVolumesFailed");
        /// <summary>
        /// The open, geometry, create and write failures share this (disk, error) shape, with disk
        /// text at {0} and error an int at {1}. They differ only in key.
        /// </summary>
        public static string ErrorPartitionTableOpenFailed(string disk, int error) => Format("Error_PartitionTable_OpenFailed", disk, error);
        public static string ErrorPartitionTableDenied(string disk) => Format("Error_PartitionTable_Denied", disk);
        public static string ErrorPartitionTableGeometryFailed(string disk, int error) => Format("Error_PartitionTable_GeometryFailed", disk, error);
        public static string ErrorPartitionTableCreateFailed(string disk, int error) => Format("Error_PartitionTable_CreateFailed", disk, error);
        public static string ErrorPartitionTableWriteFailed(string disk, int error) => Format("Error_PartitionTable_WriteFailed", disk, error);
        /// <summary>
        /// typeId is text, so an identifier written with braces passes through verbatim and is not
        /// mistaken for a placeholder.
        /// </summary>
        public static string ErrorPartitionTableUnknownType(string typeId) => Format("Error_PartitionTable_UnknownType", typeId);
        public static string ErrorPartitionTableUnknownMbrType(string typeId) => Format("Error_PartitionTable_UnknownMbrType", typeId);
        public static string ErrorRepoAlreadyExists => Get("Error_Repo_AlreadyExists");
        public static string ErrorRepoFolderNotEmpty => Get("Error_Repo_FolderNotEmpty");
        /// <summary>
        /// root is text for {0}; the busy, changed and waiting messages take the same single
        /// argument.
        /// </summary>
        public static string ErrorRepoNotFound(string root) => Format("Error_Repo_NotFound", root);
        public static string ErrorRepositoryBusy(string root) => Format("Error_Repository_Busy", root);
        public static string ErrorRepositoryChanged(string root) => Format("Error_Repository_Changed", root);
        public static string GuiRepositoryWaiting(string root) => Format("Gui_Repository_Waiting", root);
        public static string GuiRepositoryStopWaiting => Get("Gui_Repository_StopWaiting");
        public static string GuiRepositoryWaitStopped => Get("Gui_Repository_WaitStopped");
        public static string ErrorRepoConfigUnreadable => Get("Error_Repo_ConfigUnreadable");
        /// <summary>
        /// format and supported are ints at {0} and {1}, for example 3 and 2. Comparing them is not
        /// done here.
        /// </summary>
        public static string ErrorRepoFormatTooNew(int format, int supported) => Format("Error_Repo_FormatTooNew", format, supported);
        public static string ErrorRepoIndexBadMagic => Get("Error_Repo_IndexBadMagic");
        /// <summary>
        /// version and supported are ints at {0} and {1}.
        /// </summary>
        public static string ErrorRepoIndexTooNew(int version, int supported) => Format("Error_Repo_IndexTooNew", version, supported);
        public static string ErrorRepoNoWrappedKey => Get("Error_Repo_NoWrappedKey");
        public static string ErrorRepoWrappedKeyLength => Get("Error_Repo_WrappedKeyLength");
        /// <summary>
        /// kdf is text for {0}.
        /// </summary>
        public static string ErrorRepoUnknownKdf(string kdf) => Format("Error_Repo_UnknownKdf", kdf);
        public static string ErrorRepoWrongPassphrase => Get("Error_Repo_WrongPassphrase");
        /// <summary>
        /// relative and full fill {0} and {1}.
        /// </summary>
        public static string ErrorRepoPathOutside(string relative, string full) => Format("Error_Repo_PathOutside", relative, full);
        /// <summary>
        /// path and root fill {0} and {1}.
        /// </summary>
        public static string ErrorRepoRefuseDelete(string path, string root) => Format("Error_Repo_RefuseDelete", path, root);
        public static string ErrorRepoMissingBlock(string id) => Format("Error_Repo_MissingBlock", id);
        public static string ErrorRepoMissingPack(string pack) => Format("Error_Repo_MissingPack", pack);
        public static string ErrorRepoPackTruncated(string pack) => Format("Error_Repo_PackTruncated", pack);
        public static string ErrorRepoNotAPack(string pack) => Format("Error_Repo_NotAPack", pack);
        /// <summary>
        /// pack is text at {0}, and version and supported are ints at {1} and {2}.
        /// </summary>
        public static string ErrorRepoPackTooNew(string pack, int version, int supported) => Format("Error_Repo_PackTooNew", pack, version, supported);
        /// <summary>
        /// offset is a long at {1}, so an offset past 2 GiB such as 3221225472 prints in full.
        /// </summary>
        public static string ErrorRepoPackShort(string pack, long offset) => Format("Error_Repo_PackShort", pack, offset);
        /// <summary>
        /// target and volume are plain longs, so with plain placeholders they print without units
        /// or grouping, for example 500107862016.
        /// </summary>
        public static string ErrorRestoreTargetSmaller(long target, long volume) => Format("Error_Restore_TargetSmaller", target, volume);
        public static string ErrorRestoreTooFewBlocks(int blocks) => Format("Error_Restore_TooFewBlocks", blocks);
        /// <summary>
        /// restored and expected are ints at {0} and {1}.
        /// </summary>
        public static string ErrorRestoreBlockCountMismatch(int restored, int expected) => Format("Error_Restore_BlockCountMismatch", restored, expected);
        /// <summary>
        /// id is text at {0}, and written and expected are ints at {1} and {2}.
        /// </summary>
        public static string ErrorRestoreBlockSize(string id, int written, int expected) => Format("Error_Restore_BlockSize", id, written, expected);
        public static string ErrorSnapshotHeaderLength => Get("Error_Snapshot_HeaderLength");
        public static string ErrorSnapshotHeaderUnreadable => Get("Error_Snapshot_HeaderUnreadable");
        public static string ErrorSnapshotLayoutLength => Get("Error_Snapshot_LayoutLength");
        public static string ErrorSnapshotIncomplete => Get("Error_Snapshot_Incomplete");
        public static string ErrorSnapshotNotASnapshot => Get("Error_Snapshot_NotASnapshot");
        /// <summary>
        /// version and supported are ints at {0} and {1}.
        /// </summary>
        public static string ErrorSnapshotTooNew(int version, int supported) => Format("Error_Snapshot_TooNew", version, supported);
        public static string ErrorDiskBackupNoPartitions(string disk) => Format("Error_DiskBackup_NoPartitions", disk);
        /// <summary>
        /// volumes is a single string for {0}.
        /// </summary>
        public static string ErrorBitLockerNeedsPassphrase(string volumes) => Format("Error_BitLocker_NeedsPassphrase", volumes);
        public static string ErrorDiskRestoreUnknownPartition(int number) => Format("Error_DiskRestore_UnknownPartition", number);
        public static string ErrorDiskRestoreMissingParts(string parts) => Format("Error_DiskRestore_MissingParts", parts);
        public static string ErrorDiskSnapshotUnreadable => Get("Error_DiskSnapshot_Unreadable");
        public static string ErrorDiskHeadDamaged => Get("Error_DiskHead_Damaged");
        public static string ErrorDiskRestoreHeadDamaged => Get("Error_DiskRestore_HeadDamaged");
        /// <summary>
        /// format and supported are ints at {0} and {1}; the file snapshot variant further on has
        /// the same shape.
        /// </summary>
        public static string ErrorDiskSnapshotTooNew(int format, int supported) => Format("Error_DiskSnapshot_TooNew", format, supported);
        public static string ErrorFileSnapshotDamaged => Get("Error_FileSnapshot_Damaged");
        public static string ErrorFileSnapshotTooNew(int format, int supported) => Format("Error_FileSnapshot_TooNew", format, supported);
        public static string ErrorNtfsNoBootSector => Get("Error_Ntfs_NoBootSector");
        public static string ErrorNtfsMftNoData => Get("Error_Ntfs_MftNoData");
        public static string ErrorNtfsMftResident => Get("Error_Ntfs_MftResident");
        public static string ErrorNtfsMftNoRuns => Get("Error_Ntfs_MftNoRuns");
        public static string ErrorNtfsBitmapNoData => Get("Error_Ntfs_BitmapNoData");
        /// <summary>
        /// number is a long at {0}.
        /// </summary>
        public static string ErrorNtfsRecordInSparse(long number) => Format("Error_Ntfs_RecordInSparse", number);
        public static string ErrorNtfsAttributeSize(long length) => Format("Error_Ntfs_AttributeSize", length);
        /// <summary>
        /// offset is a long at {0} and description text at {1}.
        /// </summary>
        public static string ErrorNtfsBadRecord(long offset, string description) => Format("Error_Ntfs_BadRecord", offset, description);
        public static string ErrorNtfsAttributeList(string what) => Format("Error_Ntfs_AttributeList", what);
        /// <summary>
        /// The label is built from one number and returned as text, so it can then be passed as a
        /// string argument into other members, such as a description.
        /// </summary>
        public static string NtfsRecordLabel(long number) => Format("Ntfs_RecordLabel", number);
        public static string ErrorImageSizeNotMultiple(long length) => Format("Error_Image_SizeNotMultiple", length);
        /// <summary>
        /// length and limit are longs at {0} and {1}. The limit is supplied by the caller and is
        /// not fixed in this class.
        /// </summary>
        public static string ErrorImageTooBigForVhd(long length, long limit) => Format("Error_Image_TooBigForVhd", length, limit);
        /// <summary>
        /// bytes is an int and offset and length are longs. A 4096-byte write at offset 1048576
        /// into a 1048576-byte image is reported with those three numbers unchanged.
        /// </summary>
        public static string ErrorImageWritePastEnd(int bytes, long offset, long length) => Format("Error_Image_WritePastEnd", bytes, offset, length);
        /// <summary>
        /// offset is a long at {0}, and read and expected are ints at {1} and {2}; a read of 0 out
        /// of 512 at offset 0 prints 0, 0 and 512.
        /// </summary>
        public static string ErrorDeviceShortRead(long offset, int read, int expected) => Format("Error_Device_ShortRead", offset, read, expected);
        public static string ErrorDeviceAccessDenied(string path) => Format("Error_Device_AccessDenied", path);
        /// <summary>
        /// path is text and error an int. The volume variants further on take the same pair.
        /// </summary>
        public static string ErrorDeviceOpenFailed(string path, int error) => Format("Error_Device_OpenFailed", path, error);
        public static string ErrorVolumeWritePastEnd(int bytes, long offset, long length) => Format("Error_Volume_WritePastEnd", bytes, offset, length);
        public static string ErrorVolumeWriteDenied(string path) => Format("Error_Volume_WriteDenied", path);
        public static string ErrorVolumeOpenFailed(string path, int error) => Format("Error_Volume_OpenFailed", path, error);
        /// <summary>
        /// offset, read and expected follow the same layout as the device short read, under their
        /// own key.
        /// </summary>
        public static string ErrorVolumeShortRead(long offset, int read, int expected) => Format("Error_Volume_ShortRead", offset, read, expected);
        public static string ErrorVolumeLockFailed(string path) => Format("Error_Volume_LockFailed", path);
        public static string ErrorVolumeDismountFailed(string path) => Format("Error_Volume_DismountFailed", path);
        public static string ErrorVolumeLengthUnknown => Get("Error_Volume_LengthUnknown");
        /// <summary>
        /// occupied, total and stored are text, with blocks a long between them at {2}.
        /// </summary>
        public static string CliSnapshotsSize(string occupied, string total, long blocks, string stored) => Format("Cli_Snapshots_Size", occupied, total, blocks, stored);
        /// <summary>
        /// missing is an int at {0}.
        /// </summary>
        public static string ErrorVerifyMissingBlocks(int missing) => Format("Error_Verify_MissingBlocks", missing);
        public static string ErrorVerifyFingerprintMismatch => Get("Error_Verify_FingerprintMismatch");
        /// <summary>
        /// The key itself comes from the caller and its text is returned unformatted. An unknown
        /// key comes back bracketed, so "SomeKey" with no entry yields "[SomeKey]".
        /// </summary>
        public static string VssFailure(string key) => Get(key);

        public static string GuiTitle => Get("Gui_Title");
        public static string GuiColumnName => Get("Gui_Column_Name");
        public static string GuiColumnSize => Get("Gui_Column_Size");
        public static string GuiColumnUsed => Get("Gui_Column_Used");
        public static string GuiColumnBackup => Get("Gui_Column_Backup");
        public static string GuiColumnStyle => Get("Gui_Column_Style");
        public static string GuiColumnBus => Get("Gui_Column_Bus");
        public static string GuiColumnFileSystem => Get("Gui_Column_FileSystem");
        public static string GuiReadsWholeVolume => Get("Gui_ReadsWholeVolume");
        public static string GuiNotElevated => Get("Gui_NotElevated");
        public static string GuiServiceUnavailable => Get("Gui_Service_Unavailable");
        public static string GuiServiceDenied => Get("Gui_Service_Denied");
        public static string GuiNeedsAdminHeading => Get("Gui_NeedsAdmin_Heading");
        public static string GuiNeedsAdminDetail => Get("Gui_NeedsAdmin_Detail");
        public static string GuiNeedsAdminYes => Get("Gui_NeedsAdmin_Yes");
        public static string GuiUacCancelled => Get("Gui_Uac_Cancelled");
        /// <summary>
        /// message is inserted as {0} without truncation, so a long text stays long.
        /// </summary>
        public static string GuiFailed(string message) => Format("Gui_Failed", message);
        public static string GuiClose => Get("Gui_Close");
        public static string GuiMainRepository => Get("Gui_Main_Repository");
        public static string GuiMainChange => Get("Gui_Main_Change");

        public static string GuiMainKey => Get("Gui_Main_Key");
        public static string GuiKeyTitle => Get("Gui_Key_Title");
        public static string GuiKeyWhy => Get("Gui_Key_Why");
        public static string GuiKeyIssue => Get("Gui_Key_Issue");
        public static string GuiMainNoRepository => Get("Gui_Main_NoRepository");
        public static string GuiMainNoRepositoryAdvice => Get("Gui_Main_NoRepositoryAdvice");
        public static string GuiMainHaveBackup => Get("Gui_Main_HaveBackup");
        public static string GuiMainFind => Get("Gui_Main_Find");
        public static string GuiMainFindBackup => Get("Gui_Main_FindBackup");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string GuiMainMissing(string path) => Format("Gui_Main_Missing", path);
        public static string GuiMainMissingAdvice => Get("Gui_Main_MissingAdvice");
        public static string GuiMainCreate => Get("Gui_Main_Create");
        public static string GuiMainBackupNow => Get("Gui_Main_BackupNow");
        public static string GuiMainPointsLocked => Get("Gui_Main_PointsLocked");
        public static string GuiMainOnce => Get("Gui_Main_Once");
        public static string GuiMainMachine => Get("Gui_Main_Machine");

        public static string GuiFilesFind => Get("Gui_Files_Find");
        /// <summary>
        /// shown stays a bare int at {0}, while total becomes a files phrase through
        /// Resources.Format.Files at {1}. The two positions therefore carry different kinds of
        /// value.
        /// </summary>
        public static string GuiFilesShown(int shown, int total) => Format("Gui_Files_Shown", shown, Resources.Format.Files(total));
        /// <summary>
        /// text is what the person searched for, shown verbatim at {0}.
        /// </summary>
        public static string GuiFilesNoMatch(string text) => Format("Gui_Files_NoMatch", text);
        public static string GuiRescueMediaNoStick => Get("Gui_RescueMedia_NoStick");
        public static string GuiRescueMediaReload => Get("Gui_RescueMedia_Reload");
        /// <summary>
        /// The count picks the key: 1 uses the one form, which takes no argument; 2 through 4 use
        /// the few form; everything else uses the many form. So 3 gives the few key with Files(3),
        /// while 5, 0 or a negative count gives the many key. Only the few and many templates
        /// receive the files phrase, as {0}.
        /// </summary>
        public static string GuiFilesRestoreAllCount(int count) => count switch
        {
            1 => Get("Gui_Files_RestoreAllOne"),
            >= 2 and <= 4 => Format("Gui_Files_RestoreAllFew", Resources.Format.Files(count)),
            _ => Format("Gui_Files_RestoreAllMany", Resources.Format.Files(count)),
        };
        public static string GuiMainReading => Get("Gui_Main_Reading");
        public static string GuiMainPlan => Get("Gui_Main_Plan");
        public static string GuiMainNextBackup => Get("Gui_Main_NextBackup");
        public static string GuiMainNoPlan => Get("Gui_Main_NoPlan");

        public static string GuiJobsTitle => Get("Gui_Jobs_Title");
        public static string GuiJobsLead => Get("Gui_Jobs_Lead");
        public static string GuiJobsColumnName => Get("Gui_Jobs_Column_Name");
        public static string GuiJobsColumnWhat => Get("Gui_Jobs_Column_What");
        public static string GuiJobsColumnSchedule => Get("Gui_Jobs_Column_Schedule");
        public static string GuiJobsColumnState => Get("Gui_Jobs_Column_State");
        public static string GuiJobsName => Get("Gui_Jobs_Name");
        public static string GuiJobsWhat => Get("Gui_Jobs_What");
        public static string GuiJobsPickVolume => Get("Gui_Jobs_PickVolume");
        public static string GuiJobsPickFolder => Get("Gui_Jobs_PickFolder");
        public static string GuiJobsWhere => Get("Gui_Jobs_Where");
        public static string GuiJobsPickWhere => Get("Gui_Jobs_PickWhere");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string GuiJobsNoBackupThere(string path) => Format("Gui_Jobs_NoBackupThere", path);
        public static string GuiJobsNewHint => Get("Gui_Jobs_NewHint");
        public static string GuiJobsFirstHint => Get("Gui_Jobs_FirstHint");
        /// <summary>
        /// name is text for {0}. The edit hint, remove question and removed notice take the same
        /// single argument.
        /// </summary>
        public static string GuiJobsEditHint(string name) => Format("Gui_Jobs_EditHint", name);
        public static string GuiJobsRemoveAsk(string name) => Format("Gui_Jobs_RemoveAsk", name);
        public static string GuiJobsRemoveDetail => Get("Gui_Jobs_RemoveDetail");
        public static string GuiJobsRemoved(string name) => Format("Gui_Jobs_Removed", name);
        /// <summary>
        /// what is the failure text for {0}.
        /// </summary>
        public static string GuiJobsAlarmFailed(string what) => Format("Gui_Jobs_AlarmFailed", what);

        public static string GuiAskNo => Get("Gui_Ask_No");

        public static string GuiUnexpectedHeading => Get("Gui_Unexpected_Heading");
        public static string GuiUnexpectedClose => Get("Gui_Unexpected_Close");
        public static string GuiUnexpectedContinue => Get("Gui_Unexpected_Continue");

        public static string GuiUninstallTitle => Get("Gui_Uninstall_Title");
        public static string GuiUninstallDetail => Get("Gui_Uninstall_Detail");
        public static string GuiUninstallAlsoData => Get("Gui_Uninstall_AlsoData");
        public static string GuiUninstallRemove => Get("Gui_Uninstall_Remove");
        public static string GuiUninstallWorking => Get("Gui_Uninstall_Working");
        public static string GuiUninstallDataAsk => Get("Gui_Uninstall_DataAsk");
        public static string GuiUninstallDataDetail => Get("Gui_Uninstall_DataDetail");
        /// <summary>
        /// folders is an int at {0}.
        /// </summary>
        public static string CliSetupDataRemoved(int folders) => Format("Cli_Setup_DataRemoved", folders);
        public static string CliSetupBackupsKept => Get("Cli_Setup_BackupsKept");
        public static string GuiNewBackupTitle => Get("Gui_NewBackup_Title");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string GuiNewBackupWhy(string path) => Format("Gui_NewBackup_Why", path);
        public static string GuiNewBackupCreate => Get("Gui_NewBackup_Create");
        public static string GuiNewBackupKeyNote => Get("Gui_NewBackup_KeyNote");
        public static string GuiJobsWhen => Get("Gui_Jobs_When");
        public static string GuiJobsManual => Get("Gui_Jobs_Manual");
        public static string GuiJobsDaily => Get("Gui_Jobs_Daily");
        public static string GuiJobsWeekly => Get("Gui_Jobs_Weekly");
        public static string GuiJobsMonthly => Get("Gui_Jobs_Monthly");
        public static string GuiJobsNew => Get("Gui_Jobs_New");
        public static string GuiJobsSave => Get("Gui_Jobs_Save");
        public static string GuiJobsKeyWhyManual => Get("Gui_Jobs_KeyWhyManual");
        public static string GuiJobsRunNowDoneManual => Get("Gui_Jobs_RunNowDoneManual");
        /// <summary>
        /// name is text for {0}; RunNoShare further on has the same shape.
        /// </summary>
        public static string GuiJobsRunNoKey(string name) => Format("Gui_Jobs_RunNoKey", name);
        public static string GuiRestoreNoShare => Get("Gui_Restore_NoShare");
        public static string GuiFilesNeedsAdmin => Get("Gui_Files_NeedsAdmin");
        public static string GuiJobsRunNoShare(string name) => Format("Gui_Jobs_RunNoShare", name);
        public static string GuiMainPlanRunDoneManual => Get("Gui_Main_PlanRunDoneManual");
        public static string GuiJobsRemove => Get("Gui_Jobs_Remove");
        public static string GuiJobsEnable => Get("Gui_Jobs_Enable");
        public static string GuiJobsDisable => Get("Gui_Jobs_Disable");
        /// <summary>
        /// name is text for {0}. Saved, SavedNoKey and SavedNoShare are alternatives with the same
        /// argument.
        /// </summary>
        public static string GuiJobsSaved(string name) => Format("Gui_Jobs_Saved", name);
        public static string GuiJobsKeyWhy => Get("Gui_Jobs_KeyWhy");
        public static string GuiJobsSavedNoKey(string name) => Format("Gui_Jobs_SavedNoKey", name);
        public static string GuiJobsSavedNoShare(string name) => Format("Gui_Jobs_SavedNoShare", name);
        public static string GuiShareTitle => Get("Gui_Share_Title");
        /// <summary>
        /// share is text for {0}.
        /// </summary>
        public static string GuiShareWhy(string share) => Format("Gui_Share_Why", share);
        public static string GuiShareUser => Get("Gui_Share_User");
        public static string GuiSharePassword => Get("Gui_Share_Password");
        public static string GuiShareLogin => Get("Gui_Share_Login");
        public static string GuiShareNeedBoth => Get("Gui_Share_NeedBoth");
        public static string GuiShareTrying => Get("Gui_Share_Trying");
        /// <summary>
        /// problem is text for {0}.
        /// </summary>
        public static string GuiShareFailed(string problem) => Format("Gui_Share_Failed", problem);

        public static string GuiJobsNeedWhat => Get("Gui_Jobs_NeedWhat");
        public static string GuiJobsNeedTime => Get("Gui_Jobs_NeedTime");
        public static string GuiJobsAlarmStopped => Get("Gui_Jobs_Alarm_Stopped");
        public static string GuiJobsAlarmMissing => Get("Gui_Jobs_Alarm_Missing");
        public static string GuiJobsAlarmNotPackaged => Get("Gui_Jobs_Alarm_NotPackaged");
        public static string GuiJobsAlarmTurnOn => Get("Gui_Jobs_Alarm_TurnOn");
        public static string GuiJobsAlarmStart => Get("Gui_Jobs_Alarm_Start");
        public static string GuiJobsAlarmWorking => Get("Gui_Jobs_Alarm_Working");
        public static string GuiUnlockTitle => Get("Gui_Unlock_Title");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string GuiUnlockWhy(string path) => Format("Gui_Unlock_Why", path);
        public static string GuiUnlockOpen => Get("Gui_Unlock_Open");
        public static string GuiUnlockFailed => Get("Gui_Unlock_Failed");
        public static string GuiHelp => Get("Gui_Help");
        /// <summary>
        /// address is text for {0}. Nothing here checks its form; Hint and Offline take the same
        /// argument.
        /// </summary>
        public static string GuiHelpHint(string address) => Format("Gui_Help_Hint", address);
        public static string GuiHelpOffline(string address) => Format("Gui_Help_Offline", address);
        public static string GuiWindowMinimize => Get("Gui_Window_Minimize");
        public static string GuiWindowMaximize => Get("Gui_Window_Maximize");
        public static string GuiWindowRestore => Get("Gui_Window_Restore");
        public static string GuiWindowClose => Get("Gui_Window_Close");
        public static string GuiBackupRepository => Get("Gui_Backup_Repository");
        public static string GuiBackupBrowse => Get("Gui_Backup_Browse");
        public static string GuiBackupPassphrase => Get("Gui_Backup_Passphrase");
        public static string GuiBackupPickRepository => Get("Gui_Backup_PickRepository");
        public static string GuiBackupNeedPassphrase => Get("Gui_Backup_NeedPassphrase");
        public static string BackupRepoOnSameVolume => Get("Backup_RepoOnSameVolume");
        public static string GuiBackupPassphraseAgain => Get("Gui_Backup_PassphraseAgain");
        public static string GuiBackupPassphraseMismatch => Get("Gui_Backup_PassphraseMismatch");
        /// <summary>
        /// folder is text for {0}.
        /// </summary>
        public static string GuiBackupCreated(string folder) => Format("Gui_Backup_Created", folder);
        public static string GuiPassphraseRemembered => Get("Gui_Passphrase_Remembered");

        public static string RescueTitle => Get("Rescue_Title");
        public static string RescueSubtitle => Get("Rescue_Subtitle");
        public static string RescueSearchAgain => Get("Rescue_SearchAgain");
        public static string RescueRestart => Get("Rescue_Restart");
        public static string RescueShell => Get("Rescue_Shell");
        /// <summary>
        /// layout is text for {0}.
        /// </summary>
        public static string RescueKeyboard(string layout) => Format("Rescue_Keyboard", layout);
        public static string RescueOtherLanguage => Get("Rescue_OtherLanguage");
        /// <summary>
        /// Labeled takes label at {0} and device at {1}; Unlabeled takes only the device, at {0}.
        /// Which one to use is decided by the caller.
        /// </summary>
        public static string RescueVolumeLabeled(string label, string device) => Format("Rescue_VolumeLabeled", label, device);
        public static string RescueVolumeUnlabeled(string device) => Format("Rescue_VolumeUnlabeled", device);
        /// <summary>
        /// Location takes volume and folder; LocationRoot drops the folder and keeps the volume at
        /// {0}.
        /// </summary>
        public static string RescueLocation(string volume, string folder) => Format("Rescue_Location", volume, folder);
        public static string RescueLocationRoot(string volume) => Format("Rescue_LocationRoot", volume);
        public static string RescueDoneNextRestart => Get("Rescue_DoneNextRestart");

        public static string RescueVolumePointsHeading => Get("Rescue_VolumePointsHeading");
        /// <summary>
        /// volume, occupied and total fill {0} to {2}.
        /// </summary>
        public static string RescueVolumePointRow(string volume, string occupied, string total) => Format("Rescue_VolumePointRow", volume, occupied, total);
        /// <summary>
        /// volume and needed fill {0} and {1}.
        /// </summary>
        public static string RescueVolumeTargetHeading(string volume, string needed) => Format("Rescue_VolumeTargetHeading", volume, needed);
        /// <summary>
        /// disk and partition are ints at {0} and {1}.
        /// </summary>
        public static string RescuePartitionRow(int disk, int partition) => Format("Rescue_PartitionRow", disk, partition);
        public static string RescuePartitionDetail(string size, string role) => Format("Rescue_PartitionDetail", size, role);
        public static string RescuePartitionTooSmall(string needed) => Format("Rescue_PartitionTooSmall", needed);
        public static string RescuePartitionNoDevice => Get("Rescue_PartitionNoDevice");
        public static string RescuePartitionHoldsBackup => Get("Rescue_PartitionHoldsBackup");
        public static string RescueConfirmPartitionHeading => Get("Rescue_ConfirmPartitionHeading");
        /// <summary>
        /// The confirmation word is itself built from a template with disk and partition, so what
        /// must be typed can differ per culture. For disk 1, partition 2 the template receives 1
        /// and 2.
        /// </summary>
        public static string RescueConfirmPartitionWord(int disk, int partition) => Format("Rescue_ConfirmPartitionWord", disk, partition);
        /// <summary>
        /// volume is text at {0}, and disk and partition are ints at {1} and {2}.
        /// </summary>
        public static string RescueConfirmVolumeWhat(string volume, int disk, int partition) => Format("Rescue_ConfirmVolumeWhat", volume, disk, partition);
        public static string RescueConfirmPartitionNow(string what) => Format("Rescue_ConfirmPartitionNow", what);
        public static string RescueRunningVolumeStart => Get("Rescue_RunningVolumeStart");
        /// <summary>
        /// written, speed and remaining fill {0} to {2}.
        /// </summary>
        public static string RescueRunningVolume(string written, string speed, string remaining) => Format("Rescue_RunningVolume", written, speed, remaining);
        public static string RescueRunningVolumeNote => Get("Rescue_RunningVolumeNote");
        public static string RescueFailedVolumeNote => Get("Rescue_FailedVolumeNote");
        /// <summary>
        /// partition, written and elapsed fill {0} to {2}, all text; partition arrives already
        /// described, not as a number.
        /// </summary>
        public static string RescueDoneVolumeDetail(string partition, string written, string elapsed) => Format("Rescue_DoneVolumeDetail", partition, written, elapsed);
        public static string RescueDoneVolumeNext => Get("Rescue_DoneVolumeNext");
        public static string RescueDoneVolumeNextShutdown => Get("Rescue_DoneVolumeNextShutdown");

        /// <summary>
        /// disk is an int at {0}.
        /// </summary>
        public static string RescueEmptyDiskRow(int disk) => Format("Rescue_EmptyDiskRow", disk);
        public static string RescueEmptyDiskDetail(string size) => Format("Rescue_EmptyDiskDetail", size);
        /// <summary>
        /// volume is text at {0} and disk an int at {1}.
        /// </summary>
        public static string RescueConfirmVolumeDiskWhat(string volume, int disk) => Format("Rescue_ConfirmVolumeDiskWhat", volume, disk);
        /// <summary>
        /// disk is an int at {0}, followed by volume, written and elapsed as text.
        /// </summary>
        public static string RescueDoneVolumeDiskDetail(int disk, string volume, string written, string elapsed) => Format("Rescue_DoneVolumeDiskDetail", disk, volume, written, elapsed);
        public static string RescueDoneVolumeDiskNext => Get("Rescue_DoneVolumeDiskNext");

        public static string RescueBack => Get("Rescue_Back");
        public static string RescueNext => Get("Rescue_Next");
        public static string RescueShutdown => Get("Rescue_Shutdown");
        public static string RescueSearching => Get("Rescue_Searching");
        public static string RescueSearchingNote => Get("Rescue_SearchingNote");
        public static string RescueSearchFailed => Get("Rescue_SearchFailed");
        public static string RescueNothingFound => Get("Rescue_NothingFound");
        public static string RescueNothingFoundNote => Get("Rescue_NothingFoundNote");
        /// <summary>
        /// count is an int at {0}.
        /// </summary>
        public static string RescueFoundHeading(int count) => Format("Rescue_FoundHeading", count);
        public static string RescueFoundNote => Get("Rescue_FoundNote");
        /// <summary>
        /// created is a DateTime formatted in Culture. A plain {0} uses the general pattern of
        /// short date plus long time, while {0:d} would print only the date. The value is printed
        /// as given, with no time-zone conversion.
        /// </summary>
        public static string RescueFoundRow(DateTime created, string size) => Format("Rescue_FoundRow", created, size);
        /// <summary>
        /// Dropping the size leaves created at {0}, the same position it has in RescueFoundRow,
        /// where size sits at {1}.
        /// </summary>
        public static string RescueFoundRowUnknownSize(DateTime created) => Format("Rescue_FoundRowUnknownSize", created);
        public static string RescuePassphraseHeading => Get("Rescue_PassphraseHeading");
        public static string RescuePinHeading => Get("Rescue_PinHeading");
        public static string RescuePinNote => Get("Rescue_PinNote");
        public static string RescuePinWrong => Get("Rescue_PinWrong");
        public static string RescuePointHeading => Get("Rescue_PointHeading");
        /// <summary>
        /// disk is text at {0}, parts an int at {1}, and size text at {2}.
        /// </summary>
        public static string RescuePointRow(string disk, int parts, string size) => Format("Rescue_PointRow", disk, parts, size);
        public static string RescueSystemPointRow(string volume, string size) => Format("Rescue_SystemPointRow", volume, size);
        /// <summary>
        /// volume is text for {0}.
        /// </summary>
        public static string PointSystemVolume(string volume) => Format("Point_SystemVolume", volume);
        /// <summary>
        /// needed and volume fill {0} and {1}; the volume target heading above puts them in the
        /// opposite order.
        /// </summary>
        public static string RescueSystemTargetHeading(string needed, string volume) => Format("Rescue_SystemTargetHeading", needed, volume);
        public static string RescueOnlyVolumeDetail(string partition, string volume) => Format("Rescue_OnlyVolumeDetail", partition, volume);
        public static string CliBackupBootParts => Get("Cli_Backup_BootParts");
        /// <summary>
        /// parts is a bare int at {0} and id text at {1}.
        /// </summary>
        public static string CliBackupSystemDone(int parts, string id) => Format("Cli_Backup_SystemDone", parts, id);
        /// <summary>
        /// parts is an int at {0} and needed text at {1}.
        /// </summary>
        public static string CliSnapshotsSystemPoint(int parts, string needed) => Format("Cli_Snapshots_SystemPoint", parts, needed);
        public static string RescueNoWholeDiskPoints => Get("Rescue_NoWholeDiskPoints");
        public static string RescueTargetHeading(string needed) => Format("Rescue_TargetHeading", needed);
        /// <summary>
        /// size is text at {0}, and parts is a bare int at {1}, not a phrase.
        /// </summary>
        public static string RescueTargetRow(string size, int parts) => Format("Rescue_TargetRow", size, parts);
        public static string RescueTargetIsRescueMedia => Get("Rescue_TargetIsRescueMedia");
        public static string RescueTargetHoldsBackup => Get("Rescue_TargetHoldsBackup");
        public static string RescueTargetTooSmall(string needed) => Format("Rescue_TargetTooSmall", needed);
        /// <summary>
        /// parts becomes a phrase through Resources.Format.Partitions, while volumes is one joined
        /// string.
        /// </summary>
        public static string RescueTargetLoses(int parts, string volumes) => Format("Rescue_TargetLoses", Resources.Format.Partitions(parts), volumes);
        public static string RescueTargetLosesPartitions(int parts) => Format("Rescue_TargetLosesPartitions", Resources.Format.Partitions(parts));
        public static string RescueTargetUnseenData => Get("Rescue_TargetUnseenData");
        public static string RescueConfirmHeading => Get("Rescue_ConfirmHeading");
        /// <summary>
        /// when and disk are both text, so the date in when is worded before this call.
        /// </summary>
        public static string RescueConfirmWhat(string when, string disk) => Format("Rescue_ConfirmWhat", when, disk);
        public static string RescueConfirmEmpty => Get("Rescue_ConfirmEmpty");
        public static string RescueConfirmLoses(int parts, string volumes) => Format("Rescue_ConfirmLoses", Resources.Format.Partitions(parts), volumes);
        public static string RescueConfirmAsk(string word) => Format("Rescue_ConfirmAsk", word);
        /// <summary>
        /// diskNumber is an int at {0}; the word to type is the formatted template.
        /// </summary>
        public static string RescueConfirmWord(int diskNumber) => Format("Rescue_ConfirmWord", diskNumber);
        public static string RescueConfirmMismatch(string word) => Format("Rescue_ConfirmMismatch", word);
        public static string RescueRestoreNow => Get("Rescue_RestoreNow");
        public static string RescueRunning => Get("Rescue_Running");
        public static string RescueRunningStart => Get("Rescue_RunningStart");
        /// <summary>
        /// index and count are ints at {0} and {1}, followed by written, speed and left as text.
        /// </summary>
        public static string RescueRunningPart(int index, int count, string written, string speed, string left) =>
            Format("Rescue_RunningPart", index, count, written, speed, left);
        public static string RescueRunningNote => Get("Rescue_RunningNote");
        public static string RescueDone => Get("Rescue_Done");
        /// <summary>
        /// volumes is a single string for {0}.
        /// </summary>
        public static string RescueDoneBitLockerOff(string volumes) => Format("Rescue_Done_BitLockerOff", volumes);
        /// <summary>
        /// disk is {0}, parts becomes a partitions phrase at {1}, and written and elapsed follow.
        /// </summary>
        public static string RescueDoneDetail(string disk, int parts, string written, string elapsed) => Format("Rescue_DoneDetail", disk, Resources.Format.Partitions(parts), written, elapsed);
        public static string RescueDoneNext => Get("Rescue_DoneNext");
        public static string RescueFailed => Get("Rescue_Failed");
        public static string RescueFailedNote => Get("Rescue_FailedNote");
        public static string RescueFailedUntouchedNote => Get("Rescue_FailedUntouchedNote");

        public static string GuiPointsColumnWhen => Get("Gui_Points_Column_When");
        public static string GuiPointsColumnWhat => Get("Gui_Points_Column_What");
        public static string GuiPointsColumnSize => Get("Gui_Points_Column_Size");
        public static string GuiPointsColumnStored => Get("Gui_Points_Column_Stored");
        /// <summary>
        /// partitions becomes a phrase at {0}.
        /// </summary>
        public static string GuiPointsWholeDisk(int partitions) => Format("Gui_Points_WholeDisk", Resources.Format.Partitions(partitions));
        public static string GuiPointsEmpty => Get("Gui_Points_Empty");
        /// <summary>
        /// size is text for {0}.
        /// </summary>
        public static string GuiPointsSummary(string size) => Format("Gui_Points_Summary", size);
        public static string GuiPointsFailed(string message) => Format("Gui_Points_Failed", message);

        public static string GuiVerify => Get("Gui_Verify");
        /// <summary>
        /// percent, read, speed and left fill {0} to {3}.
        /// </summary>
        public static string GuiVerifyRunning(string percent, string read, string speed, string left) => Format("Gui_Verify_Running", percent, read, speed, left);
        public static string GuiVerifyHealthy => Get("Gui_Verify_Healthy");
        /// <summary>
        /// problems is an int at {0}.
        /// </summary>
        public static string GuiVerifyBroken(int problems) => Format("Gui_Verify_Broken", problems);
        /// <summary>
        /// blocks goes through Resources.Format.Blocks, which takes the long count, so {1} receives
        /// a phrase, while snapshots stays a bare int at {0}.
        /// </summary>
        public static string GuiVerifyDetail(int snapshots, long blocks, string read, string elapsed) => Format("Gui_Verify_Detail", snapshots, Resources.Format.Blocks(blocks), read, elapsed);
        /// <summary>
        /// blocks is an int at {0}.
        /// </summary>
        public static string GuiVerifyOrphans(int blocks) => Format("Gui_Verify_Orphans", blocks);

        public static string GuiBootTest => Get("Gui_BootTest");
        /// <summary>
        /// snapshot is text for {0}.
        /// </summary>
        public static string GuiBootTestTitle(string snapshot) => Format("Gui_BootTest_Title", snapshot);
        public static string GuiBootTestRestoring => Get("Gui_BootTest_Restoring");
        public static string GuiBootTestStarting => Get("Gui_BootTest_Starting");
        public static string GuiBootTestWaiting => Get("Gui_BootTest_Waiting");
        public static string GuiBootTestCleaning => Get("Gui_BootTest_Cleaning");
        /// <summary>
        /// elapsed is text for {0}.
        /// </summary>
        public static string GuiBootTestBooted(string elapsed) => Format("Gui_BootTest_Booted", elapsed);
        public static string GuiBootTestNotBooted => Get("Gui_BootTest_NotBooted");
        public static string GuiBootTestNoAnswer => Get("Gui_BootTest_NoAnswer");
        public static string GuiBootTestNoAnswerNoScreen => Get("Gui_BootTest_NoAnswerNoScreen");
        /// <summary>
        /// message is text for {0}.
        /// </summary>
        public static string GuiBootTestFailed(string message) => Format("Gui_BootTest_Failed", message);
        public static string GuiBootTestUnavailable => Get("Gui_BootTest_Unavailable");
        public static string GuiBootTestWholeDiskOnly => Get("Gui_BootTest_WholeDiskOnly");

        public static string GuiFiles => Get("Gui_Files");
        /// <summary>
        /// files arrives as text here, unlike the int-taking file members, so the caller decides
        /// how the count is worded.
        /// </summary>
        public static string GuiFilesIntro(string source, string files, string size) => Format("Gui_Files_Intro", source, files, size);
        public static string GuiFilesPick => Get("Gui_Files_Pick");
        public static string GuiFilesRestoreOne => Get("Gui_Files_RestoreOne");
        public static string GuiFilesRestoreAll => Get("Gui_Files_RestoreAll");
        public static string GuiFilesWhere => Get("Gui_Files_Where");
        public static string GuiFilesColumnPath => Get("Gui_Files_ColumnPath");
        public static string GuiFilesColumnModified => Get("Gui_Files_ColumnModified");
        /// <summary>
        /// files, size and target fill {0} to {2}, all text.
        /// </summary>
        public static string GuiFilesDone(string files, string size, string target) => Format("Gui_Files_Done", files, size, target);

        public static string GuiRestore => Get("Gui_Restore");
        /// <summary>
        /// when and what fill {0} and {1}.
        /// </summary>
        public static string GuiRestoreWhat(string when, string what) => Format("Gui_Restore_What", when, what);
        public static string GuiRestorePick => Get("Gui_Restore_Pick");
        /// <summary>
        /// size is {0}, and partitions becomes a phrase at {1}.
        /// </summary>
        public static string GuiRestoreDiskDetail(string size, int partitions) => Format("Gui_Restore_DiskDetail", size, Resources.Format.Partitions(partitions));
        /// <summary>
        /// message is text for {0}.
        /// </summary>
        public static string GuiRestoreFailed(string message) => Format("Gui_Restore_Failed", message);
        public static string GuiRestoreRefuseFixed => Get("Gui_Restore_RefuseFixed");

        public static string GuiRescueMedia => Get("Gui_RescueMedia");
        public static string GuiRescueMediaIntro => Get("Gui_RescueMedia_Intro");
        public static string GuiRescueMediaWhere => Get("Gui_RescueMedia_Where");
        public static string GuiRescueMediaCarryKey => Get("Gui_RescueMedia_CarryKey");
        public static string GuiRescueMediaPin => Get("Gui_RescueMedia_Pin");
        public static string GuiRescueMediaPinAgain => Get("Gui_RescueMedia_PinAgain");
        public static string GuiRescueMediaBuild => Get("Gui_RescueMedia_Build");
        public static string GuiRescueMediaNeedPath => Get("Gui_RescueMedia_NeedPath");
        public static string GuiRescueMediaPinMismatch => Get("Gui_RescueMedia_PinMismatch");
        /// <summary>
        /// path and size fill {0} and {1}.
        /// </summary>
        public static string GuiRescueMediaDone(string path, string size) => Format("Gui_RescueMedia_Done", path, size);
        public static string GuiRescueMediaOwnImageCaveat => Get("Gui_RescueMedia_OwnImageCaveat");
        public static string GuiRescueMediaToDisk => Get("Gui_RescueMedia_ToDisk");
        public static string GuiRescueMediaToDiskDetail => Get("Gui_RescueMedia_ToDiskDetail");
        public static string GuiRescueMediaToFile => Get("Gui_RescueMedia_ToFile");
        public static string GuiRescueMediaToFileDetail => Get("Gui_RescueMedia_ToFileDetail");
        public static string GuiRescueMediaPickDisk => Get("Gui_RescueMedia_PickDisk");
        public static string GuiRescueMediaRefuseSystem => Get("Gui_RescueMedia_RefuseSystem");
        public static string GuiRescueMediaRefuseRepository => Get("Gui_RescueMedia_RefuseRepository");
        public static string GuiRescueMediaRefuseFixed => Get("Gui_RescueMedia_RefuseFixed");
        /// <summary>
        /// used is text for {0}.
        /// </summary>
        public static string GuiRescueMediaDiskHasData(string used) => Format("Gui_RescueMedia_DiskHasData", used);
        /// <summary>
        /// disk is text for {0}.
        /// </summary>
        public static string GuiRescueMediaDiskDone(string disk) => Format("Gui_RescueMedia_DiskDone", disk);

        public static string CliBootTestUsage => Get("Cli_BootTest_Usage");
        /// <summary>
        /// reason is text for {0}.
        /// </summary>
        public static string CliBootTestUnavailable(string reason) => Format("Cli_BootTest_Unavailable", reason);
        public static string CliBootTestTitle(string snapshot) => Format("Cli_BootTest_Title", snapshot);
        public static string CliBootTestRestoring => Get("Cli_BootTest_Restoring");
        public static string CliBootTestStarting => Get("Cli_BootTest_Starting");
        public static string CliBootTestWaiting => Get("Cli_BootTest_Waiting");
        public static string CliBootTestCleaning => Get("Cli_BootTest_Cleaning");
        /// <summary>
        /// elapsed is text for {0}.
        /// </summary>
        public static string CliBootTestBooted(string elapsed) => Format("Cli_BootTest_Booted", elapsed);
        public static string CliBootTestNotBooted => Get("Cli_BootTest_NotBooted");
        public static string CliBootTestNoAnswer => Get("Cli_BootTest_NoAnswer");
        public static string CliBootTestNoAnswerNoScreen => Get("Cli_BootTest_NoAnswerNoScreen");
        /// <summary>
        /// path is text for {0}; BootPath and Screen take the same argument under different keys.
        /// </summary>
        public static string CliBootTestBootPath(string path) => Format("Cli_BootTest_BootPath", path);
        public static string CliBootTestScreen(string path) => Format("Cli_BootTest_Screen", path);

        public static string FormatAgeJustNow => Get("Format_Age_JustNow");
        /// <summary>
        /// Each of the one/many pairs for hours, days and months takes the count as {0}, even in
        /// the one form, so a template may print the number or leave it out. Choosing between the
        /// forms by count is left to the code calling them.
        /// </summary>
        public static string FormatAgeHourOne(int count) => Format("Format_Age_HourOne", count);
        public static string FormatAgeHoursMany(int count) => Format("Format_Age_HoursMany", count);
        public static string FormatAgeDayOne(int count) => Format("Format_Age_DayOne", count);
        public static string FormatAgeDaysMany(int count) => Format("Format_Age_DaysMany", count);
        public static string FormatAgeMonthOne(int count) => Format("Format_Age_MonthOne", count);
        public static string FormatAgeMonthsMany(int count) => Format("Format_Age_MonthsMany", count);

        /// <summary>
        /// The time is formatted once, then the kind selects the sentence. Daily gets the time as
        /// {0}, Weekly goes through WeeklyText, and Monthly gets DayOfMonth as {0} and the time as
        /// {1}. Any other kind, including an undefined value, gets the manual text, which ignores
        /// the time.
        /// </summary>
        public static string ScheduleText(Jobs.Schedule schedule)
        {
            // A null schedule throws ArgumentNullException here, before At or Kind is read.
            ArgumentNullException.ThrowIfNull(schedule);
            // At is formatted with the standard "t" short-time specifier in Culture, so half past
            // two in the afternoon reads 2:30 PM under en-US and 14:30 under de-DE. It is computed
            // even when the manual arm will discard it.
            var at = schedule.At.ToString("t", Culture);
            // Monthly passes DayOfMonth boxed as given, so a value such as 31 is printed without
            // being checked against month lengths.
            return schedule.Kind switch
            {
                Jobs.ScheduleKind.Daily => Format("Schedule_Daily", at),
                Jobs.ScheduleKind.Weekly => WeeklyText(schedule, at),
                Jobs.ScheduleKind.Monthly => Format("Schedule_Monthly", schedule.DayOfMonth, at),
                _ => Get("Schedule_Manual"),
            };
        }

        /// <summary>
        /// Builds the weekly sentence from schedule.WeekDays and the already formatted time, using
        /// a dedicated template for a single day and a shared template with a list of short day
        /// names otherwise.
        /// </summary>
        private static string WeeklyText(Jobs.Schedule schedule, string at)
        {
            var days = schedule.WeekDays;
            // Exactly one day selects a key built from that element's text, so an element whose
            // text is Monday gives "Schedule_Weekly_Monday" with the time as {0}. Each such day
            // needs its own resource entry, or its bracketed key is shown.
            if (days.Count == 1)
            {
                return Format("Schedule_Weekly_" + days[0], at);
            }
            // Zero or several days end up here. The short day texts are joined with a comma and a
            // space in the order WeekDays holds them, so Monday and Friday give
            // Get("Day_Short_Monday") + ", " + Get("Day_Short_Friday"). With no days the list is
            // empty text, and the separator is fixed rather than taken from the resources.
            var names = string.Join(", ", days.Select(d => Get("Day_Short_" + d)));
            // The joined names are {0} and the time is {1}.
            return Format("Schedule_Weekly_Days", names, at);
        }
        /// <summary>
        /// This uses the same key as the manual arm of ScheduleText, so both produce identical
        /// text.
        /// </summary>
        public static string ScheduleManual => Get("Schedule_Manual");
        /// <summary>
        /// when is a DateTime formatted in Culture by the template's specifier. No conversion
        /// between UTC and local time happens here, so the caller must pass the clock it wants
        /// shown.
        /// </summary>
        public static string JobNextRun(DateTime when) => Format("Job_NextRun", when);
        /// <summary>
        /// howLong is text for {0}.
        /// </summary>
        public static string JobOverdue(string howLong) => Format("Job_Overdue", howLong);
        public static string JobNeverRun => Get("Job_NeverRun");
        public static string JobDisabled => Get("Job_Disabled");
        public static string JobNoKeyForService => Get("Job_NoKeyForService");
        public static string JobNoShareLogin => Get("Job_NoShareLogin");
        /// <summary>
        /// diskNumber is an int at {0}.
        /// </summary>
        public static string HistoryWholeDisk(int diskNumber) => Format("History_WholeDisk", diskNumber);
        /// <summary>
        /// The verdict picks a key for a single Get. Any verdict without an arm, including an
        /// undefined value, reads as healthy, so a new verdict needs an arm here or it will be
        /// shown as healthy.
        /// </summary>
        public static string HealthVerdictText(Repository.HealthVerdict verdict) => Get(verdict switch
        {
            Repository.HealthVerdict.NeverBackedUp => "Health_NeverBackedUp",
            Repository.HealthVerdict.Unknown => "Health_Unknown",
            Repository.HealthVerdict.HasProblems => "Health_HasProblems",
            Repository.HealthVerdict.LastBackupFailed => "Health_LastBackupFailed",
            Repository.HealthVerdict.NeverVerified => "Health_NeverVerified",
            Repository.HealthVerdict.VerifyStale => "Health_VerifyStale",
            _ => "Health_Healthy",
        });
        /// <summary>
        /// This parallels HealthVerdictText, but its default arm returns string.Empty without any
        /// lookup. A healthy or unlisted verdict therefore gives empty advice rather than a
        /// bracketed key, and the result can be tested for emptiness.
        /// </summary>
        public static string HealthAdvice(Repository.HealthVerdict verdict) => verdict switch
        {
            Repository.HealthVerdict.NeverBackedUp => Get("Health_Advice_NeverBackedUp"),
            Repository.HealthVerdict.Unknown => Get("Health_Advice_Unknown"),
            Repository.HealthVerdict.HasProblems => Get("Health_Advice_HasProblems"),
            Repository.HealthVerdict.LastBackupFailed => Get("Health_Advice_LastBackupFailed"),
            Repository.HealthVerdict.NeverVerified => Get("Health_Advice_NeverVerified"),
            Repository.HealthVerdict.VerifyStale => Get("Health_Advice_VerifyStale"),
            _ => string.Empty,
        };
        public static string HealthLastBackup => Get("Health_LastBackup");
        public static string HealthLastVerify => Get("Health_LastVerify");
        public static string HealthLastBootTest => Get("Health_LastBootTest");
        public static string HealthNever => Get("Health_Never");
        public static string HealthNoProblems => Get("Health_NoProblems");
        /// <summary>
        /// count is an int at {0}.
        /// </summary>
        public static string HealthProblems(int count) => Format("Health_Problems", count);
        public static string HealthFailed => Get("Health_Failed");
        public static string HealthNewestNotVerified => Get("Health_NewestNotVerified");
        public static string CliHealthUsage => Get("Cli_Health_Usage");
        /// <summary>
        /// repository is text for {0}.
        /// </summary>
        public static string CliHealthTitle(string repository) => Format("Cli_Health_Title", repository);
        public static string CliHealthNoHistory => Get("Cli_Health_NoHistory");

        public static string CliRememberMachineNeedsElevation => Get("Cli_Remember_MachineNeedsElevation");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string CliRememberMachineDone(string path) => Format("Cli_Remember_MachineDone", path);
        public static string CliRememberMachineRisk => Get("Cli_Remember_MachineRisk");
        public static string CliJobUsage => Get("Cli_Job_Usage");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string CliJobTitle(string path) => Format("Cli_Job_Title", path);
        public static string CliJobNone => Get("Cli_Job_None");
        public static string CliJobNoneHint => Get("Cli_Job_NoneHint");
        /// <summary>
        /// what and repository fill {0} and {1}.
        /// </summary>
        public static string CliJobWhat(string what, string repository) => Format("Cli_Job_What", what, repository);
        /// <summary>
        /// when is a DateTime at {0}, printed as given in Culture's pattern.
        /// </summary>
        public static string CliJobLastRun(DateTime when) => Format("Cli_Job_LastRun", when);
        /// <summary>
        /// name is {0}, and schedule arrives as finished text rather than a Schedule object.
        /// </summary>
        public static string CliJobAdded(string name, string schedule) => Format("Cli_Job_Added", name, schedule);
        public static string CliJobManualNote => Get("Cli_Job_ManualNote");
        public static string CliJobRunDueNote => Get("Cli_Job_RunDueNote");
        public static string CliJobKeyCopied => Get("Cli_Job_KeyCopied");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string CliJobNoKeyForService(string path) => Format("Cli_Job_NoKeyForService", path);
        public static string CliJobNotFound(string id) => Format("Cli_Job_NotFound", id);
        public static string CliJobNeedsElevation => Get("Cli_Job_NeedsElevation");
        public static string CliJobRemoved(string name) => Format("Cli_Job_Removed", name);
        public static string CliJobEnabled(string name) => Format("Cli_Job_Enabled", name);
        public static string CliJobDisabled(string name) => Format("Cli_Job_Disabled", name);
        /// <summary>
        /// text is the input that could not be read, shown verbatim at {0}. The weekly and monthly
        /// variants take the same argument.
        /// </summary>
        public static string CliJobBadTime(string text) => Format("Cli_Job_BadTime", text);
        public static string CliJobBadWeekly(string text) => Format("Cli_Job_BadWeekly", text);
        public static string CliJobBadMonthly(string text) => Format("Cli_Job_BadMonthly", text);
        public static string CliRunDueNothing => Get("Cli_RunDue_Nothing");
        /// <summary>
        /// Title and TitleDry take the same count at {0} and differ only by key.
        /// </summary>
        public static string CliRunDueTitle(int count) => Format("Cli_RunDue_Title", count);
        public static string CliRunDueTitleDry(int count) => Format("Cli_RunDue_TitleDry", count);
        public static string CliRunDueWouldRun => Get("Cli_RunDue_WouldRun");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string CliRunDueNoRepository(string path) => Format("Cli_RunDue_NoRepository", path);
        /// <summary>
        /// disk is text for {0}; DiskAmbiguous takes the same argument.
        /// </summary>
        public static string CliRunDueDiskMissing(string disk) => Format("Cli_RunDue_DiskMissing", disk);
        public static string CliRunDueDiskAmbiguous(string disk) => Format("Cli_RunDue_DiskAmbiguous", disk);
        public static string CliRunDueBusyRetry => Get("Cli_RunDue_BusyRetry");
        public static string CliRunDueNoKey(string path) => Format("Cli_RunDue_NoKey", path);
        public static string CliServiceUsage => Get("Cli_Service_Usage");
        public static string CliServiceDescription => Get("Cli_Service_Description");
        public static string CliServiceNotInstalled => Get("Cli_Service_NotInstalled");
        public static string CliServiceInstallHint => Get("Cli_Service_InstallHint");
        public static string CliServiceUninstallHint => Get("Cli_Service_UninstallHint");
        public static string CliServiceAlreadyInstalled => Get("Cli_Service_AlreadyInstalled");
        public static string CliServiceNeedsElevation => Get("Cli_Service_NeedsElevation");
        public static string CliServiceNoProgram => Get("Cli_Service_NoProgram");
        /// <summary>
        /// program is text for {0}.
        /// </summary>
        public static string CliServiceInstalled(string program) => Format("Cli_Service_Installed", program);
        public static string CliServiceUninstalled => Get("Cli_Service_Uninstalled");
        public static string CliServiceLeftBehind => Get("Cli_Service_LeftBehind");
        public static string CliServiceStarted => Get("Cli_Service_Started");
        public static string CliServiceStopped => Get("Cli_Service_Stopped");
        /// <summary>
        /// state is text for {0}, so any state name is translated before this call, if at all.
        /// </summary>
        public static string CliServiceState(string state) => Format("Cli_Service_State", state);
        /// <summary>
        /// path is text for {0}; NoLog takes the same argument.
        /// </summary>
        public static string CliServiceLogAt(string path) => Format("Cli_Service_LogAt", path);
        public static string CliServiceNoLog(string path) => Format("Cli_Service_NoLog", path);
        public static string CliServiceNeedsMachineKey => Get("Cli_Service_NeedsMachineKey");
        public static string CliSetupUsage => Get("Cli_Setup_Usage");
        public static string CliYes => Get("Cli_Yes");
        public static string CliNo => Get("Cli_No");
        public static string CliSetupNotInstalled => Get("Cli_Setup_NotInstalled");
        public static string CliSetupInstallHint => Get("Cli_Setup_InstallHint");
        public static string CliSetupUninstallHint => Get("Cli_Setup_UninstallHint");
        public static string CliSetupNeedsElevation => Get("Cli_Setup_NeedsElevation");
        public static string CliSetupAlreadyThere => Get("Cli_Setup_AlreadyThere");
        /// <summary>
        /// missing is text for {0}.
        /// </summary>
        public static string CliSetupNotAPackage(string missing) => Format("Cli_Setup_NotAPackage", missing);
        public static string CliSetupCopying(string target) => Format("Cli_Setup_Copying", target);
        public static string CliSetupInstalled(string target) => Format("Cli_Setup_Installed", target);
        public static string CliSetupInstalledAt(string target) => Format("Cli_Setup_InstalledAt", target);
        /// <summary>
        /// yesNo is text, so a caller can pass CliYes or CliNo rather than a bool. A bool would
        /// print as True or False regardless of culture.
        /// </summary>
        public static string CliSetupOnPath(string yesNo) => Format("Cli_Setup_OnPath", yesNo);
        public static string CliSetupNextService => Get("Cli_Setup_NextService");
        public static string CliSetupNextPath => Get("Cli_Setup_NextPath");
        public static string CliSetupNoShortcut => Get("Cli_Setup_NoShortcut");
        public static string CliSetupUninstalled => Get("Cli_Setup_Uninstalled");
        /// <summary>
        /// target is text for {0}; AfterRestart has the same shape.
        /// </summary>
        public static string CliSetupInAMoment(string target) => Format("Cli_Setup_InAMoment", target);
        public static string CliSetupAfterRestart(string target) => Format("Cli_Setup_AfterRestart", target);
        public static string CliSetupDataKept => Get("Cli_Setup_DataKept");
        /// <summary>
        /// jobs and command fill {0} and {1}; Running takes the same pair.
        /// </summary>
        public static string ServiceStarted(string jobs, string command) => Format("Service_Started", jobs, command);
        public static string ServiceStopping => Get("Service_Stopping");
        public static string ServicePauseEndedSignIn => Get("Service_PauseEndedSignIn");
        /// <summary>
        /// seconds is a double, so its decimal separator follows Culture: 2.5 prints as 2.5 under
        /// en-US and 2,5 under de-DE. A sum such as 0.1 + 0.2 prints as 0.30000000000000004 unless
        /// the template rounds, for example with {0:F1}.
        /// </summary>
        public static string ServiceBackupStopped(double seconds) => Format("Service_BackupStopped", seconds);
        public static string ServiceNoCommand(string command) => Format("Service_NoCommand", command);
        public static string ServiceRunning(string jobs, string command) => Format("Service_Running", jobs, command);
        /// <summary>
        /// jobs is text at {0} and when a DateTime at {1}.
        /// </summary>
        public static string ServiceQuietAfterStart(string jobs, DateTime when) => Format("Service_QuietAfterStart", jobs, when);
        public static string ServiceDone => Get("Service_Done");
        /// <summary>
        /// code is an int at {0}.
        /// </summary>
        public static string ServiceFailed(int code) => Format("Service_Failed", code);
        /// <summary>
        /// message is text for {0}.
        /// </summary>
        public static string ServiceRoundFailed(string message) => Format("Service_RoundFailed", message);

        /// <summary>
        /// who and what fill {0} and {1}.
        /// </summary>
        public static string ServicePipeRequest(string who, string what) => Format("Service_PipeRequest", who, what);
        public static string ServicePipeDenied(string who) => Format("Service_PipeDenied", who);
        public static string ServicePipeFailed(string message) => Format("Service_PipeFailed", message);

        public static string ServiceRestoreBusy => Get("Service_RestoreBusy");
        public static string ServiceRestoreStopped => Get("Service_RestoreStopped");
        /// <summary>
        /// message is text for {0}.
        /// </summary>
        public static string ServiceRestoreFailed(string message) => Format("Service_RestoreFailed", message);

        /// <summary>
        /// The key is "Gui_Update_" plus the enum value's name, so a member named M gives
        /// "Gui_Update_M", and renaming a member changes its key. An undefined numeric value such
        /// as 7 gives "Gui_Update_7", which comes back as "[Gui_Update_7]".
        /// </summary>
        public static string UpdateModeName(Update.UpdateMode mode) => Get("Gui_Update_" + mode);
        /// <summary>
        /// The mode's own text is looked up first and passed as {0} into the mode template, so each
        /// call makes two lookups.
        /// </summary>
        public static string GuiUpdateMode(Update.UpdateMode mode) => Format("Gui_Update_Mode", UpdateModeName(mode));
        public static string GuiUpdateCheckNow => Get("Gui_Update_CheckNow");
        /// <summary>
        /// version is text for {0}.
        /// </summary>
        public static string GuiUpdateAvailable(string version) => Format("Gui_Update_Available", version);
        public static string GuiUpdateUpToDate => Get("Gui_Update_UpToDate");
        public static string GuiUpdateUnknown => Get("Gui_Update_Unknown");
        public static string GuiUpdateTip => Get("Gui_Update_Tip");

        public static string CliShareUsage => Get("Cli_Share_Usage");
        public static string CliShareNotUnc => Get("Cli_Share_NotUnc");
        public static string CliShareNeedsUser => Get("Cli_Share_NeedsUser");
        public static string CliShareNeedsElevation => Get("Cli_Share_NeedsElevation");
        public static string CliSharePasswordPrompt => Get("Cli_Share_PasswordPrompt");
        public static string CliShareNoPassword => Get("Cli_Share_NoPassword");
        /// <summary>
        /// problem is text for {0}.
        /// </summary>
        public static string CliShareLoginFailed(string problem) => Format("Cli_Share_LoginFailed", problem);
        /// <summary>
        /// share and user fill {0} and {1}.
        /// </summary>
        public static string CliShareRemembered(string share, string user) => Format("Cli_Share_Remembered", share, user);
        public static string ShareMachineWide => Get("Share_MachineWide");
        public static string CliShareForgotten(string share) => Format("Cli_Share_Forgotten", share);
        /// <summary>
        /// share is text for {0}. Known, Unknown, Ok and LoggedInNotVisible all take the same
        /// single argument under different keys.
        /// </summary>
        public static string CliShareKnown(string share) => Format("Cli_Share_Known", share);
        public static string CliShareUnknown(string share) => Format("Cli_Share_Unknown", share);
        public static string CliShareOk(string share) => Format("Cli_Share_Ok", share);
        public static string CliShareLoggedInNotVisible(string share) => Format("Cli_Share_LoggedInNotVisible", share);

        public static string SetupTitle => Get("Setup_Title");
        public static string SetupHeadingFresh => Get("Setup_HeadingFresh");
        public static string SetupHeadingUpgrade => Get("Setup_HeadingUpgrade");
        public static string SetupHeadingSame => Get("Setup_HeadingSame");
        public static string SetupHeadingDowngrade => Get("Setup_HeadingDowngrade");
        public static string SetupHeadingUnknown => Get("Setup_HeadingUnknown");
        /// <summary>
        /// incoming is text for {0}.
        /// </summary>
        public static string SetupDetailFresh(string incoming) => Format("Setup_DetailFresh", incoming);
        /// <summary>
        /// here and incoming are version texts at {0} and {1}. No comparison is made here; the
        /// heading and detail for upgrade, same and downgrade are chosen by the caller.
        /// </summary>
        public static string SetupDetailUpgrade(string here, string incoming) => Format("Setup_DetailUpgrade", here, incoming);
        public static string SetupDetailSame(string here) => Format("Setup_DetailSame", here);
        /// <summary>
        /// here and incoming fill {0} and {1}, as in the upgrade detail.
        /// </summary>
        public static string SetupDetailDowngrade(string here, string incoming) => Format("Setup_DetailDowngrade", here, incoming);
        public static string SetupDetailUnknown(string incoming) => Format("Setup_DetailUnknown", incoming);
        public static string SetupFolder => Get("Setup_Folder");
        public static string SetupBrowse => Get("Setup_Browse");
        public static string SetupFolderLocked => Get("Setup_FolderLocked");
        public static string SetupInstall => Get("Setup_Install");
        public static string SetupUpdate => Get("Setup_Update");
        public static string SetupReinstall => Get("Setup_Reinstall");
        public static string SetupAnyway => Get("Setup_Anyway");
        public static string SetupWorking => Get("Setup_Working");
        public static string SetupWorkingUpdate => Get("Setup_WorkingUpdate");
        public static string SetupDoneHeading => Get("Setup_DoneHeading");
        public static string SetupDoneHeadingUpdate => Get("Setup_DoneHeadingUpdate");
        /// <summary>
        /// folder is text for {0}.
        /// </summary>
        public static string SetupDoneDetail(string folder) => Format("Setup_DoneDetail", folder);
        public static string SetupLaunch => Get("Setup_Launch");
        public static string SetupFinish => Get("Setup_Finish");
        public static string SetupRunning => Get("Setup_Running");
        /// <summary>
        /// why is text for {0}.
        /// </summary>
        public static string SetupBadFolder(string why) => Format("Setup_BadFolder", why);
        /// <summary>
        /// program is text for {0}.
        /// </summary>
        public static string CliSetupInUse(string program) => Format("Cli_Setup_InUse", program);
        /// <summary>
        /// here and incoming fill {0} and {1}.
        /// </summary>
        public static string CliSetupReplacing(string here, string incoming) => Format("Cli_Setup_Replacing", here, incoming);
        public static string CliSetupServicePaused => Get("Cli_Setup_ServicePaused");
        public static string SetupUninstall => Get("Setup_Uninstall");
        public static string SetupCloseAsk => Get("Setup_CloseAsk");
        public static string SetupCloseDetail => Get("Setup_CloseDetail");
        public static string SetupCloseIt => Get("Setup_CloseIt");
        public static string SetupClosing => Get("Setup_Closing");
        public static string SetupCloseFailed => Get("Setup_CloseFailed");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string SetupLogAt(string path) => Format("Setup_LogAt", path);

        public static string GuiJobsPickDisk => Get("Gui_Jobs_PickDisk");
        public static string GuiJobsWhatKinds => Get("Gui_Jobs_WhatKinds");
        public static string GuiJobsRunNowCheck => Get("Gui_Jobs_RunNowCheck");
        public static string GuiJobsRunNowDetail => Get("Gui_Jobs_RunNowDetail");
        public static string GuiJobsRunNowWorking => Get("Gui_Jobs_RunNowWorking");
        public static string GuiJobsRunNowDone => Get("Gui_Jobs_RunNowDone");
        /// <summary>
        /// number is an int at {0}.
        /// </summary>
        public static string GuiJobsDiskName(int number) => Format("Gui_Jobs_DiskName", number);
        public static string GuiJobsDiskWindows(int number) => Format("Gui_Jobs_DiskWindows", number);
        /// <summary>
        /// number is an int at {0} and name text at {1}.
        /// </summary>
        public static string GuiJobsDiskNamed(int number, string name) => Format("Gui_Jobs_DiskNamed", number, name);

        public static string TrayNever => Get("Tray_Never");
        /// <summary>
        /// what is text at {0} and started a DateTime at {1}.
        /// </summary>
        public static string TrayRunning(string what, DateTime started) => Format("Tray_Running", what, started);
        public static string TrayRunningPlain => Get("Tray_RunningPlain");
        /// <summary>
        /// what and percent fill {0} and {1}, both as text.
        /// </summary>
        public static string TrayRunningPercent(string what, string percent) => Format("Tray_RunningPercent", what, percent);
        /// <summary>
        /// what is text at {0} and since a DateTime at {1}.
        /// </summary>
        public static string TrayRunningStalled(string what, DateTime since) => Format("Tray_RunningStalled", what, since);
        public static string RunStatusVanished => Get("Run_Status_Vanished");
        /// <summary>
        /// when is a DateTime at {0}, with what at {1}; the failed variant puts why at {1}.
        /// </summary>
        public static string TrayOk(DateTime when, string what) => Format("Tray_Ok", when, what);
        public static string TrayFailed(DateTime when, string why) => Format("Tray_Failed", when, why);
        public static string TrayCancelled(DateTime when) => Format("Tray_Cancelled", when);
        /// <summary>
        /// until is a DateTime at {0}.
        /// </summary>
        public static string TrayPaused(DateTime until) => Format("Tray_Paused", until);
        public static string TrayPausedSignIn => Get("Tray_PausedSignIn");
        public static string TrayOpen => Get("Tray_Open");
        public static string TrayEditPlan => Get("Tray_EditPlan");
        public static string TrayPause => Get("Tray_Pause");
        public static string TrayPauseHour => Get("Tray_PauseHour");
        public static string TrayPauseTomorrow => Get("Tray_PauseTomorrow");
        public static string TrayPauseSignIn => Get("Tray_PauseSignIn");
        public static string TrayPauseUntil => Get("Tray_PauseUntil");
        public static string GuiPauseUntil => Get("Gui_Pause_Until");
        public static string GuiPauseAt => Get("Gui_Pause_At");
        /// <summary>
        /// until is a DateTime at {0}.
        /// </summary>
        public static string GuiPauseResumes(DateTime until) => Format("Gui_Pause_Resumes", until);
        public static string GuiPausePast => Get("Gui_Pause_Past");
        public static string GuiPauseButton => Get("Gui_Pause_Button");
        public static string TrayResume => Get("Tray_Resume");
        public static string TrayStop => Get("Tray_Stop");
        public static string TrayStopAsk => Get("Tray_StopAsk");
        public static string TrayStopDetail => Get("Tray_StopDetail");
        public static string TrayStopDone => Get("Tray_StopDone");

        /// <summary>
        /// until is a DateTime at {0}.
        /// </summary>
        public static string CliRunDuePaused(DateTime until) => Format("Cli_RunDue_Paused", until);
        public static string CliRunDuePausedSignIn => Get("Cli_RunDue_PausedSignIn");
        /// <summary>
        /// job is text for {0}.
        /// </summary>
        public static string CliRunDueFailed(string job) => Format("Cli_RunDue_Failed", job);
        public static string CliSetupNoAutostart => Get("Cli_Setup_NoAutostart");
        /// <summary>
        /// reason is text for {0}.
        /// </summary>
        public static string CliSetupNoDataLock(string reason) => Format("Cli_Setup_NoDataLock", reason);
        /// <summary>
        /// count is an int at {0}.
        /// </summary>
        public static string GuiMainAllPlans(int count) => Format("Gui_Main_AllPlans", count);
        public static string GuiMainPlanOff => Get("Gui_Main_PlanOff");
        public static string GuiMainQuietAfterStart => Get("Gui_Main_QuietAfterStart");
        public static string CliRunDueCleanupSkipped => Get("Cli_RunDue_CleanupSkipped");

        /// <summary>
        /// Builds the retention summary from up to two parts, a number of points to keep and a
        /// number of days. Each part is added only when present and positive, and the parts are
        /// then joined by a comma and a space into {0} of the Cli_RunDue_Cleaning template.
        /// </summary>
        public static string CliRunDueCleaning(int? keepLast, int? keepDays)
        {
            // The list collects zero, one or two finished phrases in a fixed order, count before
            // days.
            var parts = new List<string>();
            // The property pattern "is > 0" is false for null as well as for zero and negatives,
            // so a keepLast of null, 0 or -3 adds nothing.
            if (keepLast is > 0)
            {
                // keepLast.Value cannot throw here because the pattern only matches a non-null
                // value. The count goes through Resources.Format.Points and then into Keep_Last as
                // {0}.
                parts.Add(Format("Keep_Last", Resources.Format.Points(keepLast.Value)));
            }
            // keepDays gets the same test, which excludes null, zero and negative values.
            if (keepDays is > 0)
            {
                // Unlike the count, days are passed as a bare int. keepLast 5 and keepDays 30 give
                // the Points phrase for 5 in Keep_Last and 30 in Keep_Days.
                parts.Add(Format("Keep_Days", keepDays.Value));
            }
            // With both parts present they are joined as "first, second". With neither, {0}
            // receives empty text and the template prints with nothing in that place.
            return Format("Cli_RunDue_Cleaning", string.Join(", ", parts));
        }

        public static string GuiJobsKeep => Get("Gui_Jobs_Keep");
        public static string GuiJobsKeepAll => Get("Gui_Jobs_KeepAll");
        /// <summary>
        /// count goes through Resources.Format.Points, so {0} holds a phrase.
        /// </summary>
        public static string GuiJobsKeepLast(int count) => Format("Gui_Jobs_KeepLast", Resources.Format.Points(count));
        public static string GuiJobsKeepNote => Get("Gui_Jobs_KeepNote");
        /// <summary>
        /// The key is "Day_Short_" plus the DayOfWeek name, so DayOfWeek.Monday gives
        /// "Day_Short_Monday". DayOfWeek names are fixed English identifiers, so the key never
        /// changes with Culture; only the looked-up text does.
        /// </summary>
        public static string DayShort(DayOfWeek day) => Get("Day_Short_" + day);

        public static string GuiJobsNeedDay => Get("Gui_Jobs_NeedDay");
        public static string GuiJobsVolumeWarn => Get("Gui_Jobs_VolumeWarn");
        public static string GuiJobsEverything => Get("Gui_Jobs_Everything");
        public static string GuiJobsEverythingName => Get("Gui_Jobs_EverythingName");
        /// <summary>
        /// disk and size fill {0} and {1}.
        /// </summary>
        public static string GuiJobsDiskSystem(string disk, string size) => Format("Gui_Jobs_DiskSystem", disk, size);
        public static string GuiJobsDiskSystemHint => Get("Gui_Jobs_DiskSystemHint");
        public static string GuiJobsDiskOtherHint => Get("Gui_Jobs_DiskOtherHint");
        /// <summary>
        /// disk is text for {0}.
        /// </summary>
        public static string GuiMachineDiskSystem(string disk) => Format("Gui_Machine_DiskSystem", disk);
        public static string GuiMachineVolumeSystem(string volume) => Format("Gui_Machine_VolumeSystem", volume);
        public static string GuiMachineVolumeSystemHint => Get("Gui_Machine_VolumeSystemHint");

        public static string GuiMachineVolumeEfi => Get("Gui_Machine_VolumeEfi");

        public static string GuiMachineVolumeRecovery => Get("Gui_Machine_VolumeRecovery");

        public static string GuiMachineVolumeNoLetter => Get("Gui_Machine_VolumeNoLetter");

        /// <summary>
        /// id is text for {0}.
        /// </summary>
        public static string GuiMachineVolumeNoLetterHint(string id) => Format("Gui_Machine_VolumeNoLetterHint", id);

        public static string GuiWelcomeAllDone => Get("Gui_Welcome_AllDone");
        public static string GuiWelcomeDontShowAgain => Get("Gui_Welcome_DontShowAgain");

        public static string GuiMainRunning => Get("Gui_Main_Running");
        /// <summary>
        /// what is text for {0}.
        /// </summary>
        public static string GuiMainRunningWhat(string what) => Format("Gui_Main_RunningWhat", what);
        public static string GuiMainRunningAdvice => Get("Gui_Main_RunningAdvice");
        public static string GuiMainRunningStop => Get("Gui_Main_RunningStop");
        /// <summary>
        /// duration is text for {0}.
        /// </summary>
        public static string GuiMainRunningSince(string duration) => Format("Gui_Main_RunningSince", duration);
        /// <summary>
        /// percent, read and stored fill {0} to {2}.
        /// </summary>
        public static string GuiMainRunningBackup(string percent, string read, string stored) => Format("Gui_Main_RunningBackup", percent, read, stored);
        /// <summary>
        /// part and parts are ints at {0} and {1}.
        /// </summary>
        public static string GuiMainRunningPart(int part, int parts) => Format("Gui_Main_RunningPart", part, parts);
        public static string GuiMainRunningVerify(string percent) => Format("Gui_Main_RunningVerify", percent);
        public static string GuiMainRunningCleanup(string percent) => Format("Gui_Main_RunningCleanup", percent);
        public static string GuiMainRunningLeft(string duration) => Format("Gui_Main_RunningLeft", duration);
        /// <summary>
        /// since is a DateTime at {0}.
        /// </summary>
        public static string GuiMainRunningStalled(DateTime since) => Format("Gui_Main_RunningStalled", since);

        public static string GuiJobsNoSystemDisk => Get("Gui_Jobs_NoSystemDisk");
        public static string GuiRescueMediaNeedDisk => Get("Gui_RescueMedia_NeedDisk");
        /// <summary>
        /// word is text for {0}.
        /// </summary>
        public static string GuiRescueMediaNeedConfirm(string word) => Format("Gui_RescueMedia_NeedConfirm", word);
        public static string GuiRescueMediaNeedRepository => Get("Gui_RescueMedia_NeedRepository");
        public static string GuiRescueMediaNeedPassphrase => Get("Gui_RescueMedia_NeedPassphrase");
        public static string GuiRescueMediaNeedPin => Get("Gui_RescueMedia_NeedPin");
        public static string GuiRescueMediaNoKeyWarning => Get("Gui_RescueMedia_NoKeyWarning");

        public static string CliRunDueVerifying => Get("Cli_RunDue_Verifying");
        public static string GuiJobsVerify => Get("Gui_Jobs_Verify");
        public static string GuiJobsVerifyNote => Get("Gui_Jobs_VerifyNote");
        public static string GuiWelcomeTitle => Get("Gui_Welcome_Title");
        public static string GuiWelcomeWhy => Get("Gui_Welcome_Why");
        public static string GuiWelcomeStepBackup => Get("Gui_Welcome_StepBackup");
        public static string GuiWelcomeStepBackupWhy => Get("Gui_Welcome_StepBackupWhy");
        public static string GuiWelcomeStepBackupDo => Get("Gui_Welcome_StepBackupDo");
        public static string GuiWelcomeStepMedia => Get("Gui_Welcome_StepMedia");
        public static string GuiWelcomeStepMediaWhy => Get("Gui_Welcome_StepMediaWhy");
        public static string GuiWelcomeStepMediaDo => Get("Gui_Welcome_StepMediaDo");
        public static string GuiMediumOfferTitle => Get("Gui_MediumOffer_Title");
        public static string GuiMediumOfferHeading => Get("Gui_MediumOffer_Heading");
        public static string GuiMediumOfferLead => Get("Gui_MediumOffer_Lead");
        public static string GuiMediumOfferLater => Get("Gui_MediumOffer_Later");
        public static string GuiWelcomeNowMedia => Get("Gui_Welcome_NowMedia");
        public static string GuiWelcomeSkip => Get("Gui_Welcome_Skip");

        public static string ErrorRescueImageNotFound(string path) => Format("Error_RescueImageNotFound", path);
        public static string ErrorRescueImageHash(string url) => Format("Error_RescueImageHash", url);
        public static string ErrorRescueFolderUntrusted(string folder) => Format("Error_RescueFolderUntrusted", folder);
        /// <summary>
        /// confirmed and now are two descriptions of the disk. They are printed side by side, not
        /// compared here.
        /// </summary>
        public static string ErrorDiskChanged(string confirmed, string now) => Format("Error_DiskChanged", confirmed, now);
        /// <summary>
        /// confirmed is text for {0}.
        /// </summary>
        public static string ErrorDiskGone(string confirmed) => Format("Error_DiskGone", confirmed);
        public static string ErrorJobsLocked => Get("Error_JobsLocked");

        public static string GuiMainNotEncrypted => Get("Gui_Main_NotEncrypted");
        /// <summary>
        /// volumes is a single string for {0}.
        /// </summary>
        public static string GuiMainNotEncryptedBitLocker(string volumes) => Format("Gui_Main_NotEncrypted_BitLocker", volumes);
        public static string GuiMainEncrypt => Get("Gui_Main_Encrypt");
        public static string GuiEncryptTitle => Get("Gui_Encrypt_Title");
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string GuiEncryptWhy(string path) => Format("Gui_Encrypt_Why", path);
        /// <summary>
        /// size, blocks and free are all text; blocks arrives already formatted, unlike the long
        /// counts taken by GuiEncryptWorking.
        /// </summary>
        public static string GuiEncryptPlan(string size, string blocks, string free) => Format("Gui_Encrypt_Plan", size, blocks, free);
        public static string GuiEncryptNoRoom => Get("Gui_Encrypt_NoRoom");
        public static string GuiEncryptSafety => Get("Gui_Encrypt_Safety");
        public static string GuiEncryptStart => Get("Gui_Encrypt_Start");
        /// <summary>
        /// done and total are longs at {0} and {1}. With 250 of 1000 the template receives 250 and
        /// 1000 and computes no percentage.
        /// </summary>
        public static string GuiEncryptWorking(long done, long total) => Format("Gui_Encrypt_Working", done, total);
        public static string GuiEncryptChecking(long done, long total) => Format("Gui_Encrypt_Checking", done, total);
        public static string GuiEncryptDone => Get("Gui_Encrypt_Done");
        public static string CliEncryptUsage => Get("Cli_Encrypt_Usage");
        /// <summary>
        /// The command-line encrypt members mirror the windowed ones under separate keys, so the
        /// two can word the same state differently.
        /// </summary>
        public static string CliEncryptPlan(string size, string blocks, string free) => Format("Cli_Encrypt_Plan", size, blocks, free);
        public static string CliEncryptSafety => Get("Cli_Encrypt_Safety");
        public static string CliEncryptNew => Get("Cli_Encrypt_New");
        /// <summary>
        /// done and total are longs, as in the windowed working text.
        /// </summary>
        public static string CliEncryptWorking(long done, long total) => Format("Cli_Encrypt_Working", done, total);
        public static string CliEncryptChecking(long done, long total) => Format("Cli_Encrypt_Checking", done, total);
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string CliEncryptDone(string path) => Format("Cli_Encrypt_Done", path);
        public static string GuiRescueMediaNotEncrypted => Get("Gui_RescueMedia_NotEncrypted");
        public static string GuiRescueMediaIsoWriting(string path) => Format("Gui_RescueMedia_IsoWriting", path);
        public static string CliSetupClosed(string program) => Format("Cli_Setup_Closed", program);
        public static string CliSetupTrayAtLogon => Get("Cli_Setup_TrayAtLogon");

        public static string GuiBackupWholeDiskNote => Get("Gui_Backup_WholeDiskNote");

        public static string GuiRestoreNowhereHere => Get("Gui_Restore_NowhereHere");
        /// <summary>
        /// needed, drive, free and reserve fill {0} to {3}, all text. No free-space check is made
        /// here.
        /// </summary>
        public static string ErrorBootTestNoSpace(string needed, string drive, string free, string reserve) => Format("Error_BootTestNoSpace", needed, drive, free, reserve);
        public static string GuiBootTestMeasuring => Get("Gui_BootTest_Measuring");
        /// <summary>
        /// drive and size fill {0} and {1}.
        /// </summary>
        public static string GuiBootTestRestoringTo(string drive, string size) => Format("Gui_BootTest_RestoringTo", drive, size);
        public static string GuiBootTestNoSpace(string needed, string reserve) => Format("Gui_BootTest_NoSpace", needed, reserve);
        /// <summary>
        /// partition and loader fill {0} and {1}.
        /// </summary>
        public static string GuiBootTestBootedFrom(string partition, string loader) => Format("Gui_BootTest_BootedFrom", partition, loader);
        public static string HealthBooted => Get("Health_Booted");
        public static string HealthNotBooted => Get("Health_NotBooted");
        public static string HealthNoAnswer => Get("Health_NoAnswer");
        public static string GuiRestoreHeading => Get("Gui_Restore_Heading");
        public static string GuiRestoreStart => Get("Gui_Restore_Start");
        public static string GuiRestoreOtherDisk => Get("Gui_Restore_OtherDisk");
        public static string RescueTargetNoMedia => Get("Rescue_TargetNoMedia");
        public static string GuiRestoreRefuseSystem => Get("Gui_Restore_RefuseSystem");
        public static string GuiRestoreRefuseRepository => Get("Gui_Restore_RefuseRepository");
        public static string GuiRestoreRefuseRescueMedium => Get("Gui_Restore_RefuseRescueMedium");
        /// <summary>
        /// when and disk fill {0} and {1}; RunningWhat takes the same pair.
        /// </summary>
        public static string GuiRestoreConfirmWhat(string when, string disk) => Format("Gui_Restore_ConfirmWhat", when, disk);
        public static string GuiRestoreRunningWhat(string when, string disk) => Format("Gui_Restore_RunningWhat", when, disk);
        public static string GuiRestoreDoneHeading => Get("Gui_Restore_DoneHeading");
        /// <summary>
        /// when and what fill {0} and {1}.
        /// </summary>
        public static string GuiRestoreDoneWhat(string when, string what) => Format("Gui_Restore_DoneWhat", when, what);
        public static string GuiUnlockKeyHint => Get("Gui_Unlock_KeyHint");
        public static string GuiJobsWontRunShare(string name) => Format("Gui_Jobs_WontRunShare", name);
        public static string GuiJobsWontRunKey(string name) => Format("Gui_Jobs_WontRunKey", name);
        public static string GuiJobsFixShare => Get("Gui_Jobs_FixShare");
        public static string GuiJobsFixKey => Get("Gui_Jobs_FixKey");
        public static string GuiJobsAccessFixed(string name) => Format("Gui_Jobs_AccessFixed", name);
        public static string GuiNewBackupDoneTitle => Get("Gui_NewBackup_DoneTitle");
        public static string GuiRestoreStop => Get("Gui_Restore_Stop");
        /// <summary>
        /// disk is an int at {0}. StopAskPartition adds the partition number at {1}.
        /// </summary>
        public static string GuiRestoreStopAsk(int disk) => Format("Gui_Restore_StopAsk", disk);
        public static string GuiRestoreStopAskPartition(int disk, int partition) => Format("Gui_Restore_StopAskPartition", disk, partition);
        public static string GuiRestoreStopYes => Get("Gui_Restore_StopYes");
        public static string GuiRestoreStopNo => Get("Gui_Restore_StopNo");
        public static string GuiRestoreStopping => Get("Gui_Restore_Stopping");
        /// <summary>
        /// disk is an int at {0}.
        /// </summary>
        public static string GuiRestoreStopped(int disk) => Format("Gui_Restore_Stopped", disk);
        public static string GuiBootTestStop => Get("Gui_BootTest_Stop");
        public static string GuiBootTestStopping => Get("Gui_BootTest_Stopping");
        public static string GuiBootTestStopped => Get("Gui_BootTest_Stopped");
        public static string RescueStopped => Get("Rescue_Stopped");
        /// <summary>
        /// disk is an int at {0}. StoppedPartition adds the partition at {1}.
        /// </summary>
        public static string RescueStoppedDisk(int disk) => Format("Rescue_StoppedDisk", disk);
        public static string RescueStoppedPartition(int disk, int partition) => Format("Rescue_StoppedPartition", disk, partition);
        public static string RescueStoppedNext => Get("Rescue_StoppedNext");
        public static string RescueBackupStoppedDetail => Get("Rescue_BackupStoppedDetail");

        public static string GuiRestoreVolumeHeading => Get("Gui_Restore_VolumeHeading");
        /// <summary>
        /// when and what fill {0} and {1}.
        /// </summary>
        public static string GuiRestoreVolumeWhat(string when, string what) => Format("Gui_Restore_VolumeWhat", when, what);
        public static string GuiRestoreVolumePick => Get("Gui_Restore_VolumePick");
        public static string GuiRestoreVolumeNowhere => Get("Gui_Restore_VolumeNowhere");
        public static string GuiRestoreVolumeOriginal => Get("Gui_Restore_VolumeOriginal");
        public static string GuiRestoreRefuseFixedPartition => Get("Gui_Restore_RefuseFixedPartition");
        /// <summary>
        /// disk and partition are ints at {0} and {1}.
        /// </summary>
        public static string GuiRestoreStoppedPartition(int disk, int partition) => Format("Gui_Restore_StoppedPartition", disk, partition);
        public static string GuiRestoreVolumeDoneHeading => Get("Gui_Restore_VolumeDoneHeading");
        public static string GuiBrowseFiles => Get("Gui_BrowseFiles");
        public static string GuiBrowseFilesHeading => Get("Gui_BrowseFiles_Heading");
        public static string GuiBrowseFilesWhat(string @when, string what) => Format("Gui_BrowseFiles_What", when, what);
        public static string GuiBrowseFilesPick => Get("Gui_BrowseFiles_Pick");
        /// <summary>
        /// fileSystem and size fill {0} and {1}.
        /// </summary>
        public static string GuiBrowseFilesPartDetail(string fileSystem, string size) => Format("Gui_BrowseFiles_PartDetail", fileSystem, size);
        /// <summary>
        /// size and drive fill {0} and {1}.
        /// </summary>
        public static string GuiBrowseFilesUnpacking(string size, string drive) => Format("Gui_BrowseFiles_Unpacking", size, drive);
        /// <summary>
        /// done, total, speed and left fill {0} to {3}.
        /// </summary>
        public static string GuiBrowseFilesProgress(string done, string total, string speed, string left) => Format("Gui_BrowseFiles_Progress", done, total, speed, left);
        public static string GuiBrowseFilesAttaching => Get("Gui_BrowseFiles_Attaching");
        /// <summary>
        /// drive is text for {0}.
        /// </summary>
        public static string GuiBrowseFilesReady(string drive) => Format("Gui_BrowseFiles_Ready", drive);
        public static string GuiBrowseFilesReadyNote => Get("Gui_BrowseFiles_ReadyNote");
        public static string GuiBrowseFilesOpen => Get("Gui_BrowseFiles_Open");
        public static string GuiBrowseFilesStopped => Get("Gui_BrowseFiles_Stopped");
        /// <summary>
        /// needed and reserve fill {0} and {1}.
        /// </summary>
        public static string GuiBrowseFilesNoSpace(string needed, string reserve) => Format("Gui_BrowseFiles_NoSpace", needed, reserve);
        public static string GuiBrowseFilesNoLetter => Get("Gui_BrowseFiles_NoLetter");
        /// <summary>
        /// reason is text for {0}.
        /// </summary>
        public static string GuiBrowseFilesFailed(string reason) => Format("Gui_BrowseFiles_Failed", reason);

        public static string GuiBrowseFilesNothing => Get("Gui_BrowseFiles_Nothing");

        public static string RescueBrowseButton => Get("Rescue_BrowseButton");
        public static string RescueShareButton => Get("Rescue_ShareButton");
        public static string RescueShareHeading => Get("Rescue_ShareHeading");
        public static string RescueShareWhy => Get("Rescue_ShareWhy");
        public static string RescueShareAddress => Get("Rescue_ShareAddress");
        public static string RescueShareUser => Get("Rescue_ShareUser");
        public static string RescueSharePassword => Get("Rescue_SharePassword");
        public static string RescueShareUserHint => Get("Rescue_ShareUserHint");
        public static string RescueShareConnect => Get("Rescue_ShareConnect");
        public static string RescueShareBadAddress => Get("Rescue_ShareBadAddress");
        public static string RescueShareNoNetwork => Get("Rescue_ShareNoNetwork");
        /// <summary>
        /// server is text for {0}; Unreachable takes the same argument.
        /// </summary>
        public static string RescueShareUnknownName(string server) => Format("Rescue_ShareUnknownName", server);
        public static string RescueShareUnreachable(string server) => Format("Rescue_ShareUnreachable", server);
        public static string RescueShareBadLogin => Get("Rescue_ShareBadLogin");
        /// <summary>
        /// server and share fill {0} and {1}.
        /// </summary>
        public static string RescueShareNoShare(string server, string share) => Format("Rescue_ShareNoShare", server, share);
        /// <summary>
        /// detail is text for {0}.
        /// </summary>
        public static string RescueShareFailed(string detail) => Format("Rescue_ShareFailed", detail);

        public static string RescueWifiButton => Get("Rescue_WifiButton");
        public static string RescueWifiHeading => Get("Rescue_WifiHeading");
        public static string RescueWifiWhy => Get("Rescue_WifiWhy");
        public static string RescueWifiSearching => Get("Rescue_WifiSearching");
        public static string RescueWifiNone => Get("Rescue_WifiNone");
        public static string RescueWifiNoAdapter => Get("Rescue_WifiNoAdapter");
        /// <summary>
        /// detail is text for {0}.
        /// </summary>
        public static string RescueWifiScanFailed(string detail) => Format("Rescue_WifiScanFailed", detail);
        public static string RescueWifiRescan => Get("Rescue_WifiRescan");
        /// <summary>
        /// percent is an int at {0}; a strength of 73 prints as 73 with a plain placeholder.
        /// </summary>
        public static string RescueWifiSignal(int percent) => Format("Rescue_WifiSignal", percent);
        public static string RescueWifiOpen => Get("Rescue_WifiOpen");
        public static string RescueWifiEnterprise => Get("Rescue_WifiEnterprise");
        public static string RescueWifiUnsupported => Get("Rescue_WifiUnsupported");
        /// <summary>
        /// ssid is the network name, placed verbatim at {0}. Braces or percent signs in the name
        /// are not interpreted.
        /// </summary>
        public static string RescueWifiChosen(string ssid) => Format("Rescue_WifiChosen", ssid);
        public static string RescueWifiPassword => Get("Rescue_WifiPassword");
        public static string RescueWifiShortPassword => Get("Rescue_WifiShortPassword");
        public static string RescueWifiConnect => Get("Rescue_WifiConnect");
        public static string RescueWifiConnecting(string ssid) => Format("Rescue_WifiConnecting", ssid);
        public static string RescueWifiWrongPassword => Get("Rescue_WifiWrongPassword");
        /// <summary>
        /// ssid is text for {0}; NoAddress takes the same argument.
        /// </summary>
        public static string RescueWifiNotFound(string ssid) => Format("Rescue_WifiNotFound", ssid);
        public static string RescueWifiNoAddress(string ssid) => Format("Rescue_WifiNoAddress", ssid);
        public static string RescueWifiFailed(string detail) => Format("Rescue_WifiFailed", detail);
        /// <summary>
        /// ssid and address fill {0} and {1}.
        /// </summary>
        public static string RescueWifiConnected(string ssid, string address) => Format("Rescue_WifiConnected", ssid, address);
        public static string RescueWifiDisconnect => Get("Rescue_WifiDisconnect");
        public static string RescueWifiDisconnecting(string ssid) => Format("Rescue_WifiDisconnecting", ssid);
        /// <summary>
        /// network and address fill {0} and {1}.
        /// </summary>
        public static string RescueNetworkWifi(string network, string address) => Format("Rescue_NetworkWifi", network, address);
        /// <summary>
        /// iface and address fill {0} and {1}.
        /// </summary>
        public static string RescueNetworkCable(string iface, string address) => Format("Rescue_NetworkCable", iface, address);
        public static string RescueNetworkNone => Get("Rescue_NetworkNone");
        public static string RescueNetworkNoneWifi => Get("Rescue_NetworkNoneWifi");
        /// <summary>
        /// address is text for {0}.
        /// </summary>
        public static string RescueCableConnected(string address) => Format("Rescue_CableConnected", address);
        public static string RescueCableNoAddress => Get("Rescue_CableNoAddress");
        public static string RescueCableUnplugged => Get("Rescue_CableUnplugged");
        public static string RescueLocationShareRoot(string share) => Format("Rescue_LocationShareRoot", share);
        /// <summary>
        /// share and folder fill {0} and {1}; LocationShareRoot drops the folder.
        /// </summary>
        public static string RescueLocationShare(string share, string folder) => Format("Rescue_LocationShare", share, folder);
        public static string RescueBrowseHeading => Get("Rescue_BrowseHeading");
        public static string RescueBrowseDrives => Get("Rescue_BrowseDrives");
        /// <summary>
        /// where is text for {0}.
        /// </summary>
        public static string RescueBrowseIn(string where) => Format("Rescue_BrowseIn", where);
        public static string RescueBrowseUp => Get("Rescue_BrowseUp");
        public static string RescueBrowseAllDisks => Get("Rescue_BrowseAllDisks");
        public static string RescueBrowseIsBackup => Get("Rescue_BrowseIsBackup");
        public static string RescueBrowseEmpty => Get("Rescue_BrowseEmpty");
        /// <summary>
        /// all and shown are ints at {0} and {1}; 1200 entries of which 500 are shown print as 1200
        /// and 500.
        /// </summary>
        public static string RescueBrowseTooMany(int all, int shown) => Format("Rescue_BrowseTooMany", all, shown);
        public static string RescueBrowseFailed(string reason) => Format("Rescue_BrowseFailed", reason);
        /// <summary>
        /// Six arguments map to {0} through {5}: index and count as ints, then read, total, speed
        /// and left as text.
        /// </summary>
        public static string RescueBackupRunningPart(int index, int count, string read, string total, string speed, string left) => Format("Rescue_BackupRunningPart", index, count, read, total, speed, left);

        /// <summary>
        /// target and needed fill {0} and {1}.
        /// </summary>
        public static string ErrorCloneTargetTooSmall(string target, string needed) => Format("Error_Clone_TargetTooSmall", target, needed);
        public static string RescueCloneDisk => Get("Rescue_CloneDisk");
        public static string RescueCloneSourceHeading => Get("Rescue_CloneSourceHeading");
        public static string RescueCloneSourceNote => Get("Rescue_CloneSourceNote");
        public static string RescueCloneTargetHeading => Get("Rescue_CloneTargetHeading");
        /// <summary>
        /// needed is text for {0}; TargetNone takes the same argument.
        /// </summary>
        public static string RescueCloneTargetNote(string needed) => Format("Rescue_CloneTargetNote", needed);
        public static string RescueCloneTargetNone(string needed) => Format("Rescue_CloneTargetNone", needed);
        /// <summary>
        /// source and target fill {0} and {1}.
        /// </summary>
        public static string RescueCloneConfirmWhat(string source, string target) => Format("Rescue_CloneConfirmWhat", source, target);
        public static string RescueCloneNow => Get("Rescue_CloneNow");
        public static string RescueCloneRunning => Get("Rescue_CloneRunning");
        public static string RescueCloneRunningNote => Get("Rescue_CloneRunningNote");
        /// <summary>
        /// part and parts are ints at {0} and {1}, followed by copied, total, speed and left as
        /// text.
        /// </summary>
        public static string RescueCloneRunningPart(int part, int parts, string copied, string total, string speed, string left) =>
            Format("Rescue_CloneRunningPart", part, parts, copied, total, speed, left);
        public static string RescueCloneDone => Get("Rescue_CloneDone");
        /// <summary>
        /// target comes before source here, at {0} and {1}, the reverse of the confirm text. copied
        /// and time follow.
        /// </summary>
        public static string RescueCloneDoneDetail(string target, string source, string copied, string time) =>
            Format("Rescue_CloneDoneDetail", target, source, copied, time);
        public static string RescueCloneDoneNext => Get("Rescue_CloneDoneNext");

        /// <summary>
        /// done and total fill {0} and {1}.
        /// </summary>
        public static string RescueCloneVerifying(string done, string total) => Format("Rescue_CloneVerifying", done, total);
        /// <summary>
        /// checkedBytes is text for {0}.
        /// </summary>
        public static string RescueCloneVerified(string checkedBytes) => Format("Rescue_CloneVerified", checkedBytes);
        public static string ErrorCloneVerifyTable(string target) => Format("Error_Clone_VerifyTable", target);
        /// <summary>
        /// target and where fill {0} and {1}.
        /// </summary>
        public static string ErrorCloneVerifyMismatch(string target, string where) => Format("Error_Clone_VerifyMismatch", target, where);
        /// <summary>
        /// target and why fill {0} and {1}.
        /// </summary>
        public static string ErrorCloneVerifyUnreadable(string target, string why) => Format("Error_Clone_VerifyUnreadable", target, why);
        /// <summary>
        /// device is text at {0} and error an int at {1}.
        /// </summary>
        public static string ErrorDeviceDropCache(string device, int error) => Format("Error_Device_DropCache", device, error);
        public static string RescueCloneFailedNote => Get("Rescue_CloneFailedNote");

        /// <summary>
        /// disk is an int at {0}.
        /// </summary>
        public static string RescueCloneStopAsk(int disk) => Format("Rescue_CloneStopAsk", disk);
        /// <summary>
        /// disk is an int at {0}.
        /// </summary>
        public static string RescueCloneStoppedDetail(int disk) => Format("Rescue_CloneStoppedDetail", disk);
        public static string RescueCloneStoppedNext => Get("Rescue_CloneStoppedNext");
        public static string RescueCloneSourceEmpty => Get("Rescue_CloneSourceEmpty");
        /// <summary>
        /// count is a long at {0} and size text at {1}.
        /// </summary>
        public static string RescueCloneUnreadable(long count, string size) => Format("Rescue_CloneUnreadable", count, size);

        /// <summary>
        /// first and more fill {0} and {1}; the int is printed as given.
        /// </summary>
        public static string JobFolders(string first, int more) => Format("Job_Folders", first, more);

        /// <summary>
        /// error is text for {0}.
        /// </summary>
        public static string CliSetupInstallerNotKept(string error) => Format("Cli_Setup_InstallerNotKept", error);
        /// <summary>
        /// version is text for {0}.
        /// </summary>
        public static string GuiRescueMediaInstallerAdded(string version) => Format("Gui_RescueMedia_InstallerAdded", version);
        public static string GuiRescueMediaInstallerMissing => Get("Gui_RescueMedia_InstallerMissing");

        public static string GuiJobsPickDiskTip => Get("Gui_Jobs_PickDiskTip");
        public static string GuiJobsPickVolumeTip => Get("Gui_Jobs_PickVolumeTip");
        public static string GuiJobsPickFolderTip => Get("Gui_Jobs_PickFolderTip");

        public static string GuiJobsCloud => Get("Gui_Jobs_Cloud");
        public static string GuiJobsCloudTip => Get("Gui_Jobs_CloudTip");
        public static string GuiJobsAt => Get("Gui_Jobs_At");

        public static string GuiJobsDayOfMonth => Get("Gui_Jobs_DayOfMonth");

        /// <summary>
        /// path is text for {0}; the detail variant takes the same argument.
        /// </summary>
        public static string GuiJobsNewFolderAsk(string path) => Format("Gui_Jobs_NewFolderAsk", path);
        public static string GuiJobsNewFolderDetail(string path) => Format("Gui_Jobs_NewFolderDetail", path);
        public static string GuiJobsNewFolderYes => Get("Gui_Jobs_NewFolderYes");
        /// <summary>
        /// path and error fill {0} and {1}.
        /// </summary>
        public static string GuiJobsNewFolderFailed(string path, string error) => Format("Gui_Jobs_NewFolderFailed", path, error);
        /// <summary>
        /// path is text for {0}.
        /// </summary>
        public static string GuiJobsMissingFolderAsk(string path) => Format("Gui_Jobs_MissingFolderAsk", path);
        public static string GuiJobsMissingFolderDetail => Get("Gui_Jobs_MissingFolderDetail");
        public static string GuiMainPlansLead => Get("Gui_Main_PlansLead");
        public static string GuiMainPlansHeading => Get("Gui_Main_PlansHeading");
        public static string GuiMainPlanFirst => Get("Gui_Main_PlanFirst");
        public static string GuiMainNoPlans => Get("Gui_Main_NoPlans");
        /// <summary>
        /// when is text for {0}, already worded before this call.
        /// </summary>
        public static string GuiMainPlanNext(string when) => Format("Gui_Main_PlanNext", when);
        public static string GuiMainCheckNow => Get("Gui_Main_CheckNow");
        /// <summary>
        /// name is text for {0}.
        /// </summary>
        public static string GuiMainRunPlan(string name) => Format("Gui_Main_RunPlan", name);
        public static string GuiMainPlanRunDone => Get("Gui_Main_PlanRunDone");
        public static string GuiMainPlanRun => Get("Gui_Main_PlanRun");
        public static string GuiMainPlanContinue => Get("Gui_Main_PlanContinue");
        public static string GuiMainPlanCheck => Get("Gui_Main_PlanCheck");
        public static string GuiRescueMediaInstallerTooBig => Get("Gui_RescueMedia_InstallerTooBig");

        public static string GuiMachineTagSystem => Get("Gui_Machine_TagSystem");
        public static string GuiMachineTagUsb => Get("Gui_Machine_TagUsb");
        public static string GuiMachineTagInternal => Get("Gui_Machine_TagInternal");
        public static string GuiMachineTagVirtual => Get("Gui_Machine_TagVirtual");
        public static string GuiMachineTagWindows => Get("Gui_Machine_TagWindows");

        /// <summary>
        /// size and style are text, partitions is a bare int at {2} rather than a partitions
        /// phrase, and bus is {3}.
        /// </summary>
        public static string GuiMachineDiskDetail(string size, string style, int partitions, string bus) => Format("Gui_Machine_DiskDetail", size, style, partitions, bus);
        /// <summary>
        /// fileSystem, size, used and reads fill {0} to {3}.
        /// </summary>
        public static string GuiMachineVolumeDetail(string fileSystem, string size, string used, string reads) => Format("Gui_Machine_VolumeDetail", fileSystem, size, used, reads);

        public static string GuiJobsTagScheduled => Get("Gui_Jobs_TagScheduled");
        public static string GuiJobsTagManual => Get("Gui_Jobs_TagManual");
        public static string GuiJobsTagOff => Get("Gui_Jobs_TagOff");
        public static string GuiJobsTagOverdue => Get("Gui_Jobs_TagOverdue");
        public static string GuiJobsTagInterrupted => Get("Gui_Jobs_TagInterrupted");
        public static string GuiJobsTagWontRun => Get("Gui_Jobs_TagWontRun");

        public static string GuiOverviewTitle => Get("Gui_Overview_Title");
        public static string GuiOverviewOpen => Get("Gui_Overview_Open");
        public static string GuiOverviewFoot => Get("Gui_Overview_Foot");
        public static string GuiOverviewNoPlans => Get("Gui_Overview_NoPlans");
        public static string GuiOverviewNothing => Get("Gui_Overview_Nothing");
        public static string GuiOverviewAllGood => Get("Gui_Overview_AllGood");
        /// <summary>
        /// plans is a single string for {0}.
        /// </summary>
        public static string GuiOverviewAttention(string plans) => Format("Gui_Overview_Attention", plans);
        public static string GuiOverviewNever => Get("Gui_Overview_Never");
        /// <summary>
        /// reason is text for {0}.
        /// </summary>
        public static string GuiOverviewLastFailed(string reason) => Format("Gui_Overview_LastFailed", reason);
        public static string GuiOverviewLastInterrupted => Get("Gui_Overview_LastInterrupted");
        /// <summary>
        /// ok and total are ints at {0} and {1}; 7 of 9 passes 7 and 9.
        /// </summary>
        public static string GuiOverviewOkOf(int ok, int total) => Format("Gui_Overview_OkOf", ok, total);
        /// <summary>
        /// size is text for {0}; ChartMax and Storage take the same argument.
        /// </summary>
        public static string GuiOverviewMonthAdded(string size) => Format("Gui_Overview_MonthAdded", size);
        public static string GuiOverviewChartMax(string size) => Format("Gui_Overview_ChartMax", size);
        public static string GuiOverviewStorage(string size) => Format("Gui_Overview_Storage", size);
        public static string GuiOverviewStorageOffline => Get("Gui_Overview_StorageOffline");
        public static string GuiOverviewNotReachable => Get("Gui_Overview_NotReachable");
        /// <summary>
        /// free and total fill {0} and {1}.
        /// </summary>
        public static string GuiOverviewFree(string free, string total) => Format("Gui_Overview_Free", free, total);
        /// <summary>
        /// count is an int at {0}.
        /// </summary>
        public static string GuiOverviewHistory(int count) => Format("Gui_Overview_History", count);
        public static string GuiOverviewLast => Get("Gui_Overview_Last");
        public static string GuiOverviewTook => Get("Gui_Overview_Took");
        public static string GuiOverviewAdded => Get("Gui_Overview_Added");
        /// <summary>
        /// days is an int at {0}.
        /// </summary>
        public static string GuiOverviewMonth(int days) => Format("Gui_Overview_Month", days);
        public static string GuiOverviewNoRuns => Get("Gui_Overview_NoRuns");
        public static string GuiOverviewLegendOk => Get("Gui_Overview_LegendOk");
        public static string GuiOverviewLegendInterrupted => Get("Gui_Overview_LegendInterrupted");
        public static string GuiOverviewLegendFailed => Get("Gui_Overview_LegendFailed");
        /// <summary>
        /// RunOk takes when, took and added at {0} to {2}. RunInterrupted drops added, and
        /// RunFailed takes a reason at {1} in place of took.
        /// </summary>
        public static string GuiOverviewRunOk(string when, string took, string added) => Format("Gui_Overview_RunOk", when, took, added);
        public static string GuiOverviewRunInterrupted(string when, string took) => Format("Gui_Overview_RunInterrupted", when, took);
        public static string GuiOverviewRunFailed(string when, string reason) => Format("Gui_Overview_RunFailed", when, reason);

        /// <summary>
        /// version is text for {0}.
        /// </summary>
        public static string ErrorUpdateHash(string version) => Format("Error_Update_Hash", version);
        public static string GuiUpdateChecking => Get("Gui_Update_Checking");
        /// <summary>
        /// version and percent fill {0} and {1}, both as text.
        /// </summary>
        public static string GuiUpdateDownloading(string version, string percent) => Format("Gui_Update_Downloading", version, percent);
        /// <summary>
        /// version is text for {0}.
        /// </summary>
        public static string GuiUpdateStarted(string version) => Format("Gui_Update_Started", version);
        /// <summary>
        /// reason is text for {0}.
        /// </summary>
        public static string GuiUpdateFailed(string reason) => Format("Gui_Update_Failed", reason);
        /// <summary>
        /// running and latest fill {0} and {1}. No version comparison happens here.
        /// </summary>
        public static string GuiRescueMediaOutdated(string running, string latest) => Format("Gui_RescueMedia_Outdated", running, latest);
        public static string GuiRescueMediaUpdateNow => Get("Gui_RescueMedia_UpdateNow");
        /// <summary>
        /// The Err_ keys come in families for damaged, gone, failing, full, read-only, denied,
        /// locked, network, network login and unknown problems. Each family has at least one _Next
        /// advice text, and most have a subject form taking storage, target, source, file or disk
        /// text at {0}. Nothing here selects among them.
        /// </summary>
        public static string ErrDamagedStorage(string storage) => Format("Err_Damaged_Storage", storage);
        public static string ErrDamaged => Get("Err_Damaged");
        public static string ErrDamagedNext => Get("Err_Damaged_Next");
        public static string ErrGoneStorage(string storage) => Format("Err_Gone_Storage", storage);
        public static string ErrGoneStorageNext => Get("Err_Gone_Storage_Next");
        /// <summary>
        /// target is text for {0}; the source form has the same shape.
        /// </summary>
        public static string ErrGoneTarget(string target) => Format("Err_Gone_Target", target);
        public static string ErrGoneSource(string source) => Format("Err_Gone_Source", source);
        public static string ErrGone => Get("Err_Gone");
        public static string ErrGoneNext => Get("Err_Gone_Next");
        public static string ErrFailingStorage(string storage) => Format("Err_Failing_Storage", storage);
        public static string ErrFailingStorageNext => Get("Err_Failing_Storage_Next");
        /// <summary>
        /// target is text for {0}.
        /// </summary>
        public static string ErrFailingTarget(string target) => Format("Err_Failing_Target", target);
        public static string ErrFailingSource(string source) => Format("Err_Failing_Source", source);
        public static string ErrFailing => Get("Err_Failing");
        public static string ErrFailingNext => Get("Err_Failing_Next");
        /// <summary>
        /// storage is text for {0}.
        /// </summary>
        public static string ErrFullStorage(string storage) => Format("Err_Full_Storage", storage);
        public static string ErrFullStorageNext => Get("Err_Full_Storage_Next");
        public static string ErrFullTarget(string target) => Format("Err_Full_Target", target);
        public static string ErrFull => Get("Err_Full");
        public static string ErrFullNext => Get("Err_Full_Next");
        /// <summary>
        /// target is text for {0}.
        /// </summary>
        public static string ErrReadOnlyTarget(string target) => Format("Err_ReadOnly_Target", target);
        public static string ErrReadOnlyStorage(string storage) => Format("Err_ReadOnly_Storage", storage);
        public static string ErrReadOnly => Get("Err_ReadOnly");
        public static string ErrReadOnlyNext => Get("Err_ReadOnly_Next");
        /// <summary>
        /// storage is text for {0}.
        /// </summary>
        public static string ErrDeniedStorage(string storage) => Format("Err_Denied_Storage", storage);
        public static string ErrDeniedStorageNext => Get("Err_Denied_Storage_Next");
        public static string ErrDeniedTarget(string target) => Format("Err_Denied_Target", target);
        public static string ErrDeniedSource(string source) => Format("Err_Denied_Source", source);
        public static string ErrDenied => Get("Err_Denied");
        public static string ErrDeniedNext => Get("Err_Denied_Next");
        /// <summary>
        /// file is text for {0}; the disk form takes the disk text the same way.
        /// </summary>
        public static string ErrLockedFile(string file) => Format("Err_Locked_File", file);
        public static string ErrLockedFileNext => Get("Err_Locked_File_Next");
        public static string ErrLockedDisk(string disk) => Format("Err_Locked_Disk", disk);
        public static string ErrLockedDiskNext => Get("Err_Locked_Disk_Next");
        public static string ErrLocked => Get("Err_Locked");
        /// <summary>
        /// storage is text for {0}.
        /// </summary>
        public static string ErrNetworkStorage(string storage) => Format("Err_Network_Storage", storage);
        public static string ErrNetwork => Get("Err_Network");
        public static string ErrNetworkNext => Get("Err_Network_Next");
        public static string ErrNetworkLogin => Get("Err_NetworkLogin");
        public static string ErrNetworkLoginNext => Get("Err_NetworkLogin_Next");
        public static string ErrUnknown => Get("Err_Unknown");
        /// <summary>
        /// log is a path at {0}. NextNoLog is the form without an argument.
        /// </summary>
        public static string ErrUnknownNext(string log) => Format("Err_Unknown_Next", log);
        public static string ErrUnknownNextNoLog => Get("Err_Unknown_NextNoLog");
        /// <summary>
        /// block is text for {0}.
        /// </summary>
        public static string ErrorBlockDamaged(string block) => Format("Error_Block_Damaged", block);
        /// <summary>
        /// number is an int at {0}.
        /// </summary>
        public static string ErrDiskNumber(int number) => Format("Err_DiskNumber", number);

        public static string DamageAskHeading => Get("Damage_AskHeading");
        public static string DamageAskDetail => Get("Damage_AskDetail");
        /// <summary>
        /// file is text for {0}.
        /// </summary>
        public static string DamageAskDetailFiles(string file) => Format("Damage_AskDetailFiles", file);
        public static string DamageContinue => Get("Damage_Continue");
        public static string DamageStop => Get("Damage_Stop");

        public static string DamageDoneHeading => Get("Damage_DoneHeading");
        /// <summary>
        /// size and places are both text. places can be a phrase from PlacesOne, PlacesFew or
        /// PlacesMany, though any string is accepted.
        /// </summary>
        public static string DamageMissing(string size, string places) => Format("Damage_Missing", size, places);
        /// <summary>
        /// partition is an int at {0} and size text at {1}.
        /// </summary>
        public static string DamageMissingPart(int partition, string size) => Format("Damage_MissingPart", partition, size);
        /// <summary>
        /// count arrives as text here, unlike DamageMoreFiles, which takes an int.
        /// </summary>
        public static string DamageMissingFiles(string count) => Format("Damage_MissingFiles", count);
        public static string DamageMissingFilesInVolume(string count) => Format("Damage_MissingFilesInVolume", count);
        public static string DamageMissingSystemArea => Get("Damage_MissingSystemArea");
        public static string DamageMissingFreeSpace => Get("Damage_MissingFreeSpace");
        /// <summary>
        /// count is an int at {0}.
        /// </summary>
        public static string DamageMoreFiles(int count) => Format("Damage_MoreFiles", count);
        public static string DamageNext => Get("Damage_Next");
        public static string CliRestoreSkipDamagedHint => Get("Cli_Restore_SkipDamagedHint");
        /// <summary>
        /// The Places triple takes an int count at {0} in each form.
        /// </summary>
        public static string PlacesOne(int count) => Format("Places_One", count);
        public static string PlacesFew(int count) => Format("Places_Few", count);
        public static string PlacesMany(int count) => Format("Places_Many", count);

        public static string GuiFilesFailedHeading => Get("Gui_Files_FailedHeading");
        public static string GuiRescueMediaFailedHeading => Get("Gui_RescueMedia_FailedHeading");
        public static string GuiBootTestFailedHeading => Get("Gui_BootTest_FailedHeading");
        public static string GuiEncryptFailedHeading => Get("Gui_Encrypt_FailedHeading");
        public static string GuiBrowseFilesFailedHeading => Get("Gui_BrowseFiles_FailedHeading");
        public static string GuiSetupFailedHeading => Get("Gui_Setup_FailedHeading");
        public static string GuiMainDetailInOverview => Get("Gui_Main_DetailInOverview");
        public static string GuiMainOpenOverview => Get("Gui_Main_OpenOverview");
        public static string RescueLogName => Get("Rescue_LogName");
        public static string GuiAfterCheck => Get("Gui_After_Check");
        public static string GuiAfterShutdown => Get("Gui_After_Shutdown");
        public static string GuiAfterSleep => Get("Gui_After_Sleep");

        /// <summary>
        /// Each call formats the single seconds value it receives, so showing a countdown means
        /// calling again with each new value. The sleep variant takes the same int.
        /// </summary>
        public static string GuiAfterCountdownShutdown(int seconds) => Format("Gui_After_CountdownShutdown", seconds);
        public static string GuiAfterCountdownSleep(int seconds) => Format("Gui_After_CountdownSleep", seconds);
        public static string GuiAfterCancelShutdown => Get("Gui_After_CancelShutdown");
        public static string GuiAfterCancelSleep => Get("Gui_After_CancelSleep");
        public static string GuiAfterNote => Get("Gui_After_Note");
        public static string TrayAfterShutdown => Get("Tray_After_Shutdown");
        public static string TrayAfterSleep => Get("Tray_After_Sleep");
        /// <summary>
        /// what is text at {0} and seconds an int at {1}.
        /// </summary>
        public static string CliAfterCountdown(string what, int seconds) => Format("Cli_After_Countdown", what, seconds);
        public static string CliAfterCancelled => Get("Cli_After_Cancelled");
        public static string CliAfterStoppedBackup => Get("Cli_After_StoppedBackup");
        public static string CliAfterOtherRunning => Get("Cli_After_OtherRunning");
        /// <summary>
        /// what and reason fill {0} and {1}.
        /// </summary>
        public static string CliAfterFailed(string what, string reason) => Format("Cli_After_Failed", what, reason);

        public static string DonateSpdMessage => Get("Donate_SpdMessage");
        public static string GuiDonateTitle => Get("Gui_Donate_Title");
        public static string GuiDonateHeading => Get("Gui_Donate_Heading");
        public static string GuiDonateIntro => Get("Gui_Donate_Intro");
        public static string GuiDonateQrTitle => Get("Gui_Donate_QrTitle");
        public static string GuiDonateQrNote => Get("Gui_Donate_QrNote");
        public static string GuiDonateOtherAmount => Get("Gui_Donate_OtherAmount");
        public static string GuiDonateAccount => Get("Gui_Donate_Account");
        public static string GuiDonateRevolutSub => Get("Gui_Donate_RevolutSub");
        public static string GuiDonatePaypalSub => Get("Gui_Donate_PaypalSub");
        public static string GuiDonateFooter => Get("Gui_Donate_Footer");

        public static string GuiCoffeeAsk => Get("Gui_Coffee_Ask");
        public static string GuiCoffeeDetail => Get("Gui_Coffee_Detail");
        public static string GuiCoffeeSupport => Get("Gui_Coffee_Support");
        public static string GuiCoffeeLater => Get("Gui_Coffee_Later");

        /// <summary>
        /// This last member follows the same Get pattern. A key added to the resources is reachable
        /// only through a member like this, or through Get called directly with the key.
        /// </summary>
        public static string RescueCoffeeScan => Get("Rescue_Coffee_Scan");
    }
}
