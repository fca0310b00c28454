/*
 * Describes one download found by a HEAD request and queues it with BITS. The constructor sends
 * the request and keeps the response. Every name and path property is derived from the response
 * URI, so each one reflects the URI the response came from rather than the one passed in.
 * BackgroundDownload creates a job named after the file, adds the file with a desktop target and
 * starts the job. SaveAs completes transferred jobs, and JobList prints every job of the shared
 * Manager.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Msdn.Samples.BITS;

namespace ShaD
{
    class DownloadInfo
    {
        public static Manager Mgr = new Manager();
        private string url;
        private WebResponse Head;
        public string OriginalURL                                { get { return url; } }
        /// <summary>
        /// Takes the last path segment: for the path /a/file.zip the segments are "/", "a/" and
        /// "file.zip", so the name is file.zip.
        /// </summary>
        public string FileName        { get { return Head.ResponseUri.Segments[Head.ResponseUri.Segments.Length - 1]; } }
        public string HostName                      { get { return Head.ResponseUri.Host; } }
        public string LocalPath                { get { return Head.ResponseUri.LocalPath; } }
        public string Url                   { get { return Head.ResponseUri.AbsoluteUri; } }
        /// <summary>
        /// Joins the host and the path with its slashes turned into backslashes: host plus
        /// /a/file.zip gives host\a\file.zip.
        /// </summary>
        public string TempFilePath { get { return (HostName + LocalPath.Replace('/', '\\')); } }
        public string SaveToDesktopPath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + '\\' + FileName; }
        }
        public void BackgroundDownload()
        {
            Job myJob = Mgr.CreateJob(FileName);
            myJob.AddFile(SaveToDesktopPath, Url);
            // BITS jobs are created suspended, so the transfer starts only once the job is
            // resumed.
            myJob.ResumeJob();
        }
        public static void SaveAs(Job Download)
        {
            // A job that is not yet fully transferred is left untouched.
            if (Download.State != JobState.Transferred) { return; }

            SaveFileDialog SaveAs = new SaveFileDialog();
            Download.Complete();
        }
        public static void JobList()
        {
            // For debug - list all the jobs
            foreach (Job thisJob in Mgr.GetListofJobs())
            {
                // A zero total shows "100%", as in the job list.
                Console.WriteLine("{0} {1}% {2}",
                        thisJob.DisplayName,
                        thisJob.Progress.BytesTotal > 0 ? Math.Round(thisJob.Progress.BytesTransferred /
                        thisJob.Progress.BytesTotal * 100, 2) : 100,
                        thisJob.StateString);
                // After the line is written, as a completed job can no longer be read.
                SaveAs(thisJob);
            }
        }
        public DownloadInfo(string url)
        {
            this.url = url;
            try
            {
                WebRequest getHead = WebRequest.Create(url);
                getHead.Method = "HEAD";
                Head = getHead.GetResponse();
                // Only the headers are kept, so the connection is released now.
                Head.GetResponseStream().Close();
            }
            catch (Exception e) { throw e; }
        }
    }
}
