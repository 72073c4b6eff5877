using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Repository;

/// <summary>
/// Rozvržení složek repozitáře:
///   repo/config, repo/history, repo/packs/, repo/snapshots/, repo/index/
/// Cesty se skládají přes <see cref="Combine"/>, který hlídá, že zůstávají
/// uvnitř repozitáře – maže se jen v něm.
/// </summary>
public sealed class RepositoryLayout
{
    /// <summary>Počet pack souborů v jedné složce.</summary>
    public const int PacksPerFolder = 500;

    private readonly string _root;

    public RepositoryLayout(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        // The root is kept as a full path with no trailing separator, so IsInside can compare it
        // as a prefix followed by exactly one separator.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    /// <summary>Absolutní cesta ke kořeni repozitáře.</summary>
    public string Root => _root;

    /// <summary>repo/config</summary>
    public string ConfigFile => Combine("config");

    /// <summary>repo/history</summary>
    public string HistoryFile => Combine("history");

    /// <summary>repo/packs – soubory s bloky</summary>
    public string PacksDirectory => Combine("packs");

    /// <summary>repo/index</summary>
    public string IndexDirectory => Combine("index");

    /// <summary>repo/snapshots – kompletní mapy obsahu</summary>
    public string SnapshotsDirectory => Combine("snapshots");

    /// <summary>repo/index/blocks.idx – odvozený index bloků => pack</summary>
    public string IndexFile => Path.Combine(IndexDirectory, "blocks.idx");

    /// <summary>Kopie indexu.</summary>
    public string IndexCopyFile => RepositoryIndex.CopyPathOf(IndexFile);

    /// <summary>
    /// Cesta packu podle jeho čísla. Packy se rozkládají do složek po
    /// <see cref="PacksPerFolder"/>: mít v jedné složce desítky tisíc souborů je drahé.
    /// Napřed se dívá přímo do složky packs, aby šly najít packy uložené bez podsložek.
    /// </summary>
    public string PackFile(int number)
    {
        // The flat location is checked first, so a pack present in both places resolves to the
        // flat copy.
        string flat = Path.Combine(PacksDirectory, $"{number:D6}.pack");
        // Folder example: with 500 packs per folder, pack 1234 maps to packs/002/001234.pack. D6
        // pads the number to six digits and D3 pads the folder index to three.
        return File.Exists(flat) ? flat : PackFileInFolder(number);
    }

    /// <summary>Cesta packu v podsložce podle jeho rozmezí čísel.</summary>
    public string PackFileInFolder(int number) =>
        Path.Combine(PacksDirectory, $"{number / PacksPerFolder:D3}", $"{number:D6}.pack");

    /// <summary>Všechny pack soubory repozitáře, ve složkách i v kořeni.</summary>
    public IEnumerable<string> PackFiles() =>
        !Directory.Exists(PacksDirectory)
            ? []
            : Directory.EnumerateFiles(PacksDirectory, "*.pack", SearchOption.AllDirectories);

    /// <summary>repo/snapshots/&lt;name&gt;.snapshot – kompletní mapa snímku.</summary>
    public string SnapshotFile(string name) => Combine(Path.Combine("snapshots", name + ".snapshot"));

    /// <summary>Manifest bodu obnovy disku.</summary>
    public string DiskSnapshotFile(string name) => Combine(Path.Combine("snapshots", name + ".disk"));

    /// <summary>Manifest bodu obnovy souborů.</summary>
    public string FileSnapshotFile(string name) => Combine(Path.Combine("snapshots", name + ".files"));

    public void CreateDirectories()
    {
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(PacksDirectory);
        Directory.CreateDirectory(IndexDirectory);
        Directory.CreateDirectory(SnapshotsDirectory);
    }

    /// <summary>Spojí kořen repozitáře s relativní cestou a odmítne únik mimo něj.</summary>
    public string Combine(string relative)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relative);
        // GetFullPath resolves ".." segments and rooted inputs, so a value like "../x" or an
        // absolute path lands outside the root and is rejected.
        string full = Path.GetFullPath(Path.Combine(_root, relative));
        if (!IsInside(full))
            throw new InvalidOperationException(Strings.ErrorRepoPathOutside(relative, full));
        return full;
    }

    /// <summary>Je zadaná absolutní cesta uvnitř tohoto repozitáře?</summary>
    public bool IsInside(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Requiring the root plus a separator keeps a sibling such as "repo2" from matching the
        // root "repo". Case is ignored on every platform.
        return full.Equals(_root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Smaže soubor, ale jen pokud leží uvnitř repozitáře. Jediná bezpečná cesta k mazání.
    /// </summary>
    public void DeleteFile(string path)
    {
        if (!IsInside(path))
            throw new InvalidOperationException(Strings.ErrorRepoRefuseDelete(path, _root));
        // File.Delete does not throw when the file is already gone.
        File.Delete(path);
    }

    /// <summary>
    /// Je ve složce existující repozitář? Stačí přítomnost souboru config.
    /// </summary>
    public static bool LooksLikeRepository(string path) => File.Exists(Path.Combine(path, "config"));

    /// <summary>
    /// Neexistující složka a prázdná složka jsou obě v pořádku: založí se v ní repozitář.
    /// Složka, která už repozitář obsahuje, nebo jiná neprázdná složka ne.
    /// </summary>
    public static bool CanInitialize(string path, out string reason)
    {
        // reason stays empty whenever true is returned.
        reason = string.Empty;
        // A missing folder is accepted; CreateDirectories creates the root along with the
        // subfolders.
        if (!Directory.Exists(path)) return true;
        if (LooksLikeRepository(path))
        {
            reason = Strings.ErrorRepoAlreadyExists;
            return false;
        }
        // Any entry, file or folder, makes the folder count as non-empty.
        if (Directory.EnumerateFileSystemEntries(path).Any())
        {
            reason = Strings.ErrorRepoFolderNotEmpty;
            return false;
        }
        return true;
    }
}
