using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Repository;

namespace VelsaNia.Engine.Jobs;

/// <summary>Rolling history of finished runs (`runs.jsonl`, lives next to `jobs.json`). Each line is one
/// <see cref="RunRecord"/> so the log is human-readable, appendable with no locking beyond the file
/// append, and survives a process kill midway. A missing or partially-written line is skipped on read —
/// finishing the <em>next</em> run must never fail because the previous process died during a write.</summary>
public static class RunLog {
   public const string FileName = "runs.jsonl";

   private static readonly JsonSerializerOptions Options = new() {
      WriteIndented = false,
      Converters = { new JsonStringEnumConverter() }, // RunOutcome as names, not ordinals.
   };

   /// <summary>The log path beside <see cref="JobStore.DefaultPath"/>.</summary>
   public static string DefaultPath => Path.Combine(Path.GetDirectoryName(JobStore.DefaultPath)!, FileName);

   /// <summary>Appends one record. Best-effort: a logging failure (full disk, locked directory) must not turn
   /// a successful backup into a reported error. Retries up to twice after a short pause on an I/O error;
   /// returns false (rather than throwing) if it still cannot write.</summary>
   public static bool Append(RunRecord record, string? path = null) {
      ArgumentNullException.ThrowIfNull(record);
      var p = path ?? DefaultPath;
      // The record is serialized once, outside the loop, so every retry appends the identical
      // single line with its trailing newline.
      var line = JsonSerializer.Serialize(record, Options) + Environment.NewLine;
      // Three attempts in all: the first two swallow an IOException and pause; on the third the
      // filter fails and the second catch returns false.
      for (int tries = 0; tries < 3; tries++)
         try {
            // Recreated on every attempt so the first run on a fresh machine, or a deleted
            // directory, still gets its log.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.AppendAllText(p, line);
            return true;
         } catch (IOException) when (tries < 2) {
            Thread.Sleep(50); // transient: the other process's append, or the server reading the file.
         } catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException) {
            return false;
         }
      return false;
   }

   /// <summary>Reads every record in file order, skipping blank or malformed lines.</summary>
   public static IReadOnlyList<RunRecord> Read(string? path = null) {
      var p = path ?? DefaultPath;
      var list = new List<RunRecord>();
      try {
         if (!File.Exists(p)) return list;
         foreach (var line in File.ReadLines(p)) {
            if (line.Length == 0) continue;
            // A torn final line from a killed writer throws JsonException here and is dropped
            // without losing the lines before or after it.
            try { if (JsonSerializer.Deserialize<RunRecord>(line, Options) is { } r) list.Add(r); } catch (JsonException) { }
         }
      } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
      return list;
   }

   /// <summary>Allocated bytes of the repository's own files (<see cref="PackHoles.Allocated"/>). Null for a
   /// repository that does not exist or whose directory cannot be read: "unknown" must not read as "empty"
   /// in a chart. A failure yields null, never a throw.</summary>
   public static long? StorageBytes(string? repository) {
      if (string.IsNullOrWhiteSpace(repository)) return null;
      try {
         if (!Directory.Exists(repository)) return null;
         long total = 0;
         // Subdirectories are included; one unreadable file anywhere makes the whole total null
         // rather than an undercount.
         foreach (var f in new DirectoryInfo(repository).EnumerateFiles("*", SearchOption.AllDirectories))
            total += PackHoles.Allocated(f.FullName);
         return total;
      } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
         return null;
      }
   }
}
