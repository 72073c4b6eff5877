namespace VelsaNia.Engine.Jobs;

/// <summary>Throttled publisher that forwards progress reports to a running job's <see cref="RunStatus"/>.
/// Reports for the same stage and part within <see cref="Interval"/> are dropped, which bounds how often
/// status.json is rewritten regardless of how often progress is reported.</summary>
public static class RunProgress {
   public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

   private static readonly Lock Zamek = new();
   private static DateTime _naposledy;
   private static RunStage? _krok;
   private static int? _oddil;

   /// <summary>When false, <see cref="Report"/> does nothing.</summary>
   public static bool Enabled { get; set; }

   public static void Report(Snapshot progress) {
      if (!Enabled) return;
      var now = DateTime.Now;
      // The check and the update of the last-seen fields happen under one lock, so two threads
      // reporting together cannot both pass the throttle.
      lock (Zamek) {
         // Only a repeat of the same stage and part is throttled; any change of stage or part is
         // forwarded at once, so transitions are never swallowed.
         if (progress.Stage == _krok && progress.Part == _oddil && now - _naposledy < Interval) return;
         _naposledy = now;
         _krok = progress.Stage;
         _oddil = progress.Part;
      }
      // Reading and writing status happen outside the lock to keep file I/O from blocking other
      // reporters.
      var cur = RunStatus.Read();
      // A job that is no longer running keeps its final status; late progress reports never
      // overwrite it.
      if (cur.State == RunState.Running) cur.WithProgress(progress, now).Write();
   }

   /// <summary>Restarts the stage-throttle (tests; a new run must not inherit the previous run's last stage).</summary>
   public static void Reset() {
      // Clearing the stage and part makes the next report always differ from the last, so it is
      // published immediately.
      lock (Zamek) { _naposledy = default; _krok = null; _oddil = null; }
   }

   /// <param name="Percent">0–100, or negative for unknown.</param>
   /// <param name="BytesRead">Whole-run read total; <c>null</c> when not applicable.</param>
   /// <param name="BytesWritten">Whole-run write total; <c>null</c> when inapplicable or unknown.</param>
   /// <param name="Remaining">Estimated remaining time, if known.</param>
   /// <param name="Part"/><param name="Parts">1-based multipart position and total; <c>null</c> for single-stream stages.</param>
   public readonly record struct Snapshot(RunStage Stage, double Percent, long? BytesRead = null,
      long? BytesWritten = null, TimeSpan? Remaining = null, int? Part = null, int? Parts = null);
}
