using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.Jobs
{
    /// <summary>
    /// File-based store of backup jobs. An empty list is a valid state even before the first job exists.
    /// </summary>
    public sealed class JobStore
    {
        /// <summary>File name the job file has in whichever folder it belongs to.</summary>
        public const string FileName = "jobs.json";

        /// <summary>
        /// The file a store made without a path works with: <see cref="PathOverride"/> when it is set, otherwise the
        /// file in the machine-wide application data folder.
        /// </summary>
        public static string DefaultPath => PathOverride ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelsaNia", FileName);

        /// <summary>
        /// Replaces <see cref="DefaultPath"/> for this process. Set it before any store is constructed, so every part
        /// of the process describes the same file.
        /// </summary>
        public static string? PathOverride { get; set; }

        private readonly string _path;

        /// <param name="path">The exact file to work with.</param>
        public JobStore(string path)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            _path = path;
        }

        /// <summary>Works with <see cref="DefaultPath"/>.</summary>
        public JobStore() : this(DefaultPath) { }

        /// <summary>Path of the file the store reads and writes.</summary>
        public string Path => _path;

        /// <summary>The whole list. An empty or broken file yields the empty list; broken content is kept apart untouched.</summary>
        /// <remarks>
        /// Takes the lock first, like every write here, so a write under way cannot tear the file and this read with
        /// it. If the lock does not come in time or the file cannot be read, the answer is the empty list.
        /// </remarks>
        public IReadOnlyList<BackupJob> Read()
        {
            try
            {
                using var zamek = Zamknout();
                // Dorovnej may write the file, so it has to run while the lock is still held;
                // moved out of the using block, its write would race other processes.
                return Dorovnej(Nacist());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Covers a lock that timed out as well as a file that cannot be read: a caller
                // sees no jobs rather than an exception.
                return [];
            }
        }

        /// <summary>
        /// Fills in the creation time of every job that does not have one with the current time, and writes the list
        /// back once.
        /// </summary>
        private List<BackupJob> Dorovnej(List<BackupJob> jobs)
        {
            // Nothing to fill in means no write, so a plain read leaves the file untouched.
            if (jobs.Count(job => job.Created is null) == 0)
            {
                return jobs;
            }
            // One timestamp for the whole pass, so jobs filled in together carry the same creation
            // time.
            var ted = DateTime.Now;
            for (var i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].Created is null)
                {
                    jobs[i] = jobs[i] with { Created = ted };
                }
            }
            try
            {
                Zapsat(jobs);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unwritten, this is decided again on the next read; the list itself is right either way.
            }
            return jobs;
        }

        /// <summary>The whole list replaces the file, indented so the file can be read and repaired by hand.</summary>
        public void Write(IReadOnlyList<BackupJob> jobs)
        {
            ArgumentNullException.ThrowIfNull(jobs);
            using var zamek = Zamknout();
            Zapsat(jobs);
        }

        /// <summary>
        /// Inserts the job, or replaces the one with the same ID. The ID decides which job is meant, so two jobs may
        /// share a name.
        /// </summary>
        public void Save(BackupJob job)
        {
            ArgumentNullException.ThrowIfNull(job);
            using var zamek = Zamknout();
            // Read and write sit under one lock; reading before taking it would let a concurrent
            // Save be lost when this list is written back.
            var jobs = Nacist();
            // IDs compare case-insensitively, so "Job-1" replaces "job-1" instead of being added
            // beside it.
            var index = jobs.FindIndex(j => string.Equals(j.Id, job.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                jobs[index] = job;
            }
            else
            {
                jobs.Add(job);
            }
            Zapsat(jobs);
        }

        /// <summary>
        /// Records a run that never came to its end. The job whose ID or name is <paramref name="running"/>, and every
        /// job that is overdue, gets <paramref name="now"/> as its last run and as its interruption.
        /// </summary>
        /// <remarks>
        /// The file lock is held from the read to the write, so an end another process records in between is not
        /// overwritten by this write.
        /// </remarks>
        public void Interrupt(string? running, DateTime now)
        {
            using var zamek = Zamknout();
            var jobs = Nacist();
            var changed = false;
            for (var i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                // A null running marks only overdue jobs; a match by name marks every job that has
                // that name.
                var byl = running is not null
                    && (string.Equals(job.Id, running, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(job.Name, running, StringComparison.OrdinalIgnoreCase));
                if (!byl && !job.IsOverdue(now))
                {
                    continue;
                }
                jobs[i] = job with { LastRun = now, Interrupted = now };
                changed = true;
            }
            // The file is only rewritten when some job changed, so an Interrupt with nothing to
            // mark costs no write.
            if (changed)
            {
                Zapsat(jobs);
            }
        }

        /// <summary>Removes the job with the ID; false when there is none.</summary>
        public bool Remove(string id)
        {
            using var zamek = Zamknout();
            var jobs = Nacist();
            // RemoveAll drops every job with the ID, duplicates included, and any count above zero
            // counts as removed.
            var removed = jobs.RemoveAll(j => string.Equals(j.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed)
            {
                Zapsat(jobs);
            }
            return removed;
        }

        /// <summary>First the ID match, then the name match, so a name a job answers to is never bent onto another one.</summary>
        public BackupJob? Find(string idOrName)
        {
            // Blank input finds nothing, and the file is not even read.
            if (string.IsNullOrWhiteSpace(idOrName))
            {
                return null;
            }
            var jobs = Read();
            return jobs.FirstOrDefault(j => string.Equals(j.Id, idOrName, StringComparison.OrdinalIgnoreCase))
                ?? jobs.FirstOrDefault(j => string.Equals(j.Name, idOrName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>An unused ID; IDs can collide, so each one is checked against the existing ones before it is used.</summary>
        public string NewId()
        {
            // The set ignores case the way every lookup here does, so an ID that differs only in
            // case counts as taken.
            var used = Read().Select(job => job.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The time is taken once; should the random part collide, only that part changes and
            // the timestamp stays the same.
            var now = DateTimeOffset.Now;
            string id;
            do
            {
                id = NewId(now);
            }
            while (!used.Add(id));
            return id;
        }

        /// <summary>A new job ID. Three generator bytes, so two jobs created in the same second still get different ones.</summary>
        public static string NewId(DateTimeOffset now)
            => "job-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant();

        /// <summary>
        /// Holds off the file's other users for as long as the returned stream lives. Writes are whole-file rewrites,
        /// so two that overlap mean whichever lands last. The lock is FileShare.None and is tested and taken in one
        /// step, which is what keeps two of those apart. A stale lock file is harmless, the next open takes it over.
        /// </summary>
        /// <remarks>
        /// The wait has a deadline: when the lock does not come within it, an <see cref="IOException"/> says so.
        /// </remarks>
        private FileStream Zamknout()
        {
            // A bare file name has no folder, and GetDirectoryName then returns empty; only a real
            // folder gets created.
            var folder = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            var do_ = DateTime.UtcNow + CekatNaZamekNejdyl;
            while (true)
            {
                try
                {
                    // The lock is a separate ".zamek" file, so the lock never blocks the rename in
                    // Zapsat that replaces the job file.
                    return new FileStream(_path + ".zamek", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
                }
                catch (IOException ex) when (ex is not FileNotFoundException && ex is not DirectoryNotFoundException)
                {
                    // A sharing violation means someone else holds the lock, so the loop retries
                    // every 20 ms until the 30-second deadline.
                    if (DateTime.UtcNow >= do_)
                    {
                        throw new IOException(Strings.ErrorJobsLocked, ex);
                    }
                    Thread.Sleep(TimeSpan.FromMilliseconds(20));
                }
            }
        }

        /// <summary>How long an operation waits for the lock before it gives up on the file.</summary>
        private static readonly TimeSpan CekatNaZamekNejdyl = TimeSpan.FromSeconds(30);

        /// <summary>Missing file: empty list, without an exception for normal start-up. Broken file: empty list too, the file is kept aside.</summary>
        private List<BackupJob> Nacist()
        {
            if (!File.Exists(_path))
            {
                return [];
            }
            try
            {
                // A file holding the JSON literal null deserializes to null and is treated as an
                // empty list.
                return JsonSerializer.Deserialize<List<BackupJob>>(File.ReadAllText(_path), Options) ?? [];
            }
            catch (JsonException)
            {
                // Only malformed JSON sets the file aside; read and access errors pass up to the
                // caller.
                KeepBroken();
                return [];
            }
        }

        /// <summary>
        /// Writes the list to a new file and renames it over the old one, so a reader always sees the old list or the
        /// new one and never half of each.
        /// </summary>
        private void Zapsat(IReadOnlyList<BackupJob> jobs)
        {
            // A GUID in the temporary name keeps writers from sharing a file even without the
            // lock.
            var novy = _path + "." + Guid.NewGuid().ToString("N") + ".novy";
            File.WriteAllText(novy, JsonSerializer.Serialize(jobs, Options));
            // Overwrite is true, since the target exists on every write after the first.
            File.Move(novy, _path, true);
        }

        /// <summary>What it cannot read is not thrown away; only the next save may overwrite the original.</summary>
        private void KeepBroken()
        {
            try
            {
                // The previous ".vadny" copy is overwritten, so only the most recent broken file
                // is kept.
                File.Move(_path, _path + ".vadny", true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The original stays where it is; the next save overwrites it anyway.
            }
        }

        /// <summary>Indented so the file can be repaired by hand; enums are written by name, not as numbers.</summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
        };
    }
}
