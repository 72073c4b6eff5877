using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Repository;
using Console = System.Console;

namespace VelsaNia.Cli;

/// <summary>
/// Poškozená záloha: zda poškození přijmout bez otázky a jak vypsat, co v obnově chybí.
/// </summary>
internal static class PoskozenaZaloha
{
    /// <summary>Přijmout poškození bez otázky.</summary>
    public static bool Preskocit { get; set; }

    /// <summary>
    /// With Preskocit set, every damage is accepted; null means the caller's default handling
    /// applies.
    /// </summary>
    public static DamagePolicy? Policy() => Preskocit ? new DamagePolicy(_ => true) : null;

    /// <summary>
    /// Které části obnoveného disku poškození zasáhlo; <c>null</c>, když žádné nebylo.
    /// Oddíly se čtou zpět z cíle obnovy podle <see cref="PartitionLayout.Offset"/>.
    /// </summary>
    public static IReadOnlyList<DamagedPart>? Zprava(DamagePolicy? poskozeni, DiskSnapshot bod, VelsaNia.Engine.Volumes.IDiskTarget cil)
    {
        // No report without a policy or recorded damage, so callers can pass the policy through
        // unchecked.
        if (poskozeni is null || !poskozeni.Any) return null;

        return DamageReport.Build(poskozeni.Ranges,
            cislo =>
            {
                var oddil = bod.Disk.Partitions.FirstOrDefault(p => p.Number == cislo);
                // Every partition gets its own read-back stream. ownsDisk: false keeps the reader from
                // disposing that stream. A partition number missing from the snapshot gives no
                // reader.
                return oddil is null ? null : new PartitionReader(cil.OpenReadBack(), oddil.Offset, oddil.Length, ownsDisk: false);
            });
    }

    public static void Vypsat(IReadOnlyList<DamagedPart>? chybi)
    {
        if (chybi is null || chybi.Count == 0) return;
        Vypsat(DamageReport.Describe(chybi));
    }

    /// <summary>Vypíše zprávu o poškození a co dál.</summary>
    public static void Vypsat(string zprava)
    {
        Console.WriteLine("  ! " + VelsaNia.Engine.Resources.Strings.DamageDoneHeading);
        // The report is split on the platform newline so every line gets the same indent.
        foreach (var radek in zprava.Split(Environment.NewLine))
            Console.WriteLine("    " + radek);

        Console.WriteLine();
        Console.WriteLine("  " + VelsaNia.Engine.Resources.Strings.DamageNext);
        Console.WriteLine();
    }
}
