// Stand-in for the Windows BITS service and its managed wrapper, which this machine does not have.
// Jobs are the user's, not the process's: each job is one file under LocalApplicationData/BITS, so
// every Manager in every process sees the same jobs. ResumeJob transfers the files over HTTP on a
// background thread, into a partial file of the job's own beside each local path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Microsoft.Msdn.Samples.BITS
{
    public enum JobState { Queued, Connecting, Transferring, Suspended, Error, TransientError, Transferred }

    public class JobCollection : List<Job> { }

    /// <summary>
    /// BytesTotal is ulong.MaxValue while a file's size is unknown, and 0 for a job with no files.
    /// </summary>
    public class JobProgress
    {
        public decimal BytesTotal;
        public decimal BytesTransferred;
    }

    public class Manager
    {
        static string Folder
        {
            get { return Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BITS")).FullName; }
        }

        /// <summary>
        /// The jobs in the order they were created.
        /// </summary>
        public JobCollection GetListofJobs()
        {
            JobCollection jobs = new JobCollection();
            foreach (string file in Directory.GetFiles(Folder, "*.job").OrderBy(f => f))
            {
                jobs.Add(new Job(file));
            }
            return jobs;
        }

        /// <summary>
        /// New jobs start Suspended, as with BITS.
        /// </summary>
        public Job CreateJob(string displayName)
        {
            string file = Path.Combine(Folder, DateTime.UtcNow.Ticks + "-" + Guid.NewGuid() + ".job");
            File.WriteAllLines(file, new[] { displayName, "", JobState.Suspended.ToString() });
            return new Job(file);
        }
    }

    /// <summary>
    /// Reads its job's file on each call, so it shows the job's current state. The file holds the
    /// display name, the description, the state, then one line a file: local path, URL and size
    /// (-1 while unknown).
    /// </summary>
    public class Job
    {
        static object Lock = new object();
        static HashSet<Guid> Running = new HashSet<Guid>();
        string file;

        internal Job(string file)
        {
            this.file = file;
            ID = new Guid(file.Substring(file.Length - 40, 36));
        }

        public Guid ID { get; private set; }
        public string DisplayName { get { return Read()[0]; } }
        public string Description { get { return Read()[1]; } set { Update(l => l[1] = value); } }
        public JobState State { get { return (JobState)Enum.Parse(typeof(JobState), Read()[2]); } }
        public string StateString { get { return State.ToString(); } }

        public JobProgress Progress
        {
            get
            {
                JobProgress progress = new JobProgress();
                foreach (string[] f in Files(Read()))
                {
                    progress.BytesTransferred += PartLength(f[0]);
                    progress.BytesTotal = f[2] == "-1" || progress.BytesTotal == ulong.MaxValue ? ulong.MaxValue : progress.BytesTotal + decimal.Parse(f[2]);
                }
                return progress;
            }
        }

        public void AddFile(string localPath, string remoteUrl)
        {
            Update(l => l.Add(localPath + "\t" + remoteUrl + "\t-1"));
        }

        /// <summary>
        /// Starts or goes on with the transfer; a job already transferring in this process keeps its
        /// thread.
        /// </summary>
        public void ResumeJob()
        {
            if (State == JobState.Transferred) { return; }
            SetState(JobState.Connecting);
            lock (Lock)
            {
                if (!Running.Add(ID)) { return; }
            }
            new Thread(Transfer) { IsBackground = true }.Start();
        }

        public void Suspend()
        {
            SetState(JobState.Suspended);
        }

        /// <summary>
        /// Moves the fully transferred files to their local paths, drops the others, and ends the job.
        /// </summary>
        public void Complete()
        {
            End(true);
        }

        public void Cancel()
        {
            End(false);
        }

        void End(bool keep)
        {
            List<string> lines;
            lock (Lock)
            {
                lines = Read();
                File.Delete(file);
            }
            foreach (string[] f in Files(lines))
            {
                string part = Part(f[0]);
                if (!File.Exists(part)) { continue; }
                if (keep && PartLength(f[0]).ToString() == f[2])
                {
                    File.Delete(f[0]);
                    File.Move(part, f[0]);
                }
                else { File.Delete(part); }
            }
        }

        void Transfer()
        {
            try
            {
                List<string[]> files = Files(Read()).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    long have = PartLength(files[i][0]);
                    if (have.ToString() == files[i][2]) { continue; }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(files[i][1]);
                    if (have > 0) { request.AddRange(have); }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream body = response.GetResponseStream())
                    {
                        if (response.StatusCode != HttpStatusCode.PartialContent) { have = 0; }
                        files[i][2] = (response.ContentLength < 0 ? -1 : have + response.ContentLength).ToString();
                        Update(l => l[i + 3] = string.Join("\t", files[i]));
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(files[i][0])));
                        using (FileStream output = new FileStream(Part(files[i][0]), have > 0 ? FileMode.Append : FileMode.Create))
                        {
                            byte[] buffer = new byte[65536];
                            int read;
                            while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                JobState state = State;
                                if (state == JobState.Suspended) { return; }
                                if (state != JobState.Transferring) { SetState(JobState.Transferring); }
                                output.Write(buffer, 0, read);
                                output.Flush();
                            }
                            files[i][2] = output.Length.ToString();
                        }
                        Update(l => l[i + 3] = string.Join("\t", files[i]));
                    }
                }
                SetState(JobState.Transferred);
            }
            // A job completed or cancelled meanwhile has no file left, and nothing to record.
            catch (Exception e) when (File.Exists(file))
            {
                WebException web = e as WebException;
                SetState(web != null && web.Response == null ? JobState.TransientError : JobState.Error);
            }
            catch (Exception) { }
            finally
            {
                lock (Lock)
                {
                    Running.Remove(ID);
                }
            }
        }

        /// <summary>
        /// The job's own partial file, so two jobs for one local path do not share it.
        /// </summary>
        string Part(string localPath)
        {
            return localPath + "." + ID + ".tmp";
        }

        long PartLength(string localPath)
        {
            FileInfo part = new FileInfo(Part(localPath));
            return part.Exists ? part.Length : 0;
        }

        static IEnumerable<string[]> Files(List<string> lines)
        {
            return lines.Skip(3).Select(l => l.Split('\t'));
        }

        List<string> Read()
        {
            return File.ReadAllLines(file).ToList();
        }

        void SetState(JobState state)
        {
            Update(l => l[2] = state.ToString());
        }

        /// <summary>
        /// Rewrites the job's file whole, so that a reader in another process sees either the old or
        /// the new one. Throws once the job has ended.
        /// </summary>
        void Update(Action<List<string>> change)
        {
            lock (Lock)
            {
                List<string> lines = Read();
                change(lines);
                File.WriteAllLines(file + ".new", lines);
                File.Replace(file + ".new", file, null);
            }
        }
    }
}
