/*
 * Drives the two job views, the download handler and the job classes against real job files and a
 * local HTTP server. Transfers run on background threads, so the tests poll with WaitFor. The
 * /slow/ paths let a test catch a job at exactly half of its 200000 bytes. Dispose lets held
 * responses finish and cancels every job left, so no job files or partial files outlast a test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Msdn.Samples.BITS;
using ShaD;
using RenmeNo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts with no jobs, in a BITS folder of its own, and a server on 127.0.0.1 that
    /// serves every path whole, but paths under /slow/ only in half until Release is set.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Byte i is i mod 256, so a downloaded file can be compared byte for byte; half of it is
        /// 100000 bytes.
        /// </summary>
        static readonly byte[] Data = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
        ManualResetEvent Release = new ManualResetEvent(false);
        HttpListener Server = new HttpListener();
        Manager Manager = new Manager();
        string Url;

        public JobTests()
        {
            // The job folder comes from LocalApplicationData, which follows XDG_DATA_HOME where
            // that variable is used, so each test gets an empty job folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempPath());
            // Port 0 makes the system pick a free port, which is released for the HttpListener to
            // take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            Server.Prefixes.Add(Url);
            Server.Start();
            Server.BeginGetContext(Answer, null);
        }

        void Answer(IAsyncResult result)
        {
            try
            {
                HttpListenerContext context = Server.EndGetContext(result);
                // The next request is accepted before this one is served, so a held /slow/
                // response does not block others.
                Server.BeginGetContext(Answer, null);
                // The full length is announced even while only half is sent, so a job records
                // 200000 as the file's size; a request other than GET gets the headers alone.
                context.Response.ContentLength64 = Data.Length;
                if (context.Request.HttpMethod == "GET")
                {
                    context.Response.OutputStream.Write(Data, 0, Data.Length / 2);
                    context.Response.OutputStream.Flush();
                    if (context.Request.Url.AbsolutePath.StartsWith("/slow/")) { Release.WaitOne(10000); }
                    context.Response.OutputStream.Write(Data, Data.Length / 2, Data.Length - Data.Length / 2);
                }
                context.Response.Close();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Setting Release first lets held responses end, and Cancel then deletes each job file
            // and its partial files.
            Release.Set();
            foreach (Job job in Manager.GetListofJobs()) { job.Cancel(); }
            Server.Close();
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls up to 100 times, about ten seconds, then checks once more so that a timeout
            // fails the assertion.
            for (int i = 0; i < 100 && !done(); i++) { Thread.Sleep(100); }
            Assert.True(done());
        }

        static string NewTempPath()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        }

        static string[] Row(ListViewItem item)
        {
            return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
        }

        // ShaD

        [Fact]
        public void JobListShowsEachJobAndKeepsTheSelectedRow()
        {
            // A job with no files has a total of 0 bytes, which its row shows as 100% and 0 MB.
            Manager.CreateJob("first").Description = "no files";
            Manager.CreateJob("second");
            ListView list = new ListView();
            list.CreateControl();
            Bits.UpdateJobList(list);
            Assert.Equal(new[] { "first", "Suspended", "100%", "no files", "0 MB" }, Row(list.Items[0]));
            list.Items[1].Selected = true;
            Bits.UpdateJobList(list);
            Assert.Equal("second", list.SelectedItems.Cast<ListViewItem>().Single().Text);
        }

        [Fact]
        public void DownloadURLBringsTheFileToTheDesktopOnComplete()
        {
            string name = Guid.NewGuid() + ".bin";
            Bits.DownloadURL(Url + name);
            ListView list = new ListView();
            WaitFor(() => { Bits.UpdateJobList(list); return list.Items[0].SubItems[1].Text == "Transferred"; });
            Assert.Equal(new[] { name, "Transferred", "100%", "", "0.19 MB" }, Row(list.Items[0]));
            // Complete moves the partial file into place; the test expects it at the desktop path
            // DownloadInfo gives for the URL.
            Bits.Complete(list.Items[0]);
            string path = new DownloadInfo(Url + name).SaveToDesktopPath;
            Assert.Equal(Data, File.ReadAllBytes(path));
            File.Delete(path);
            Bits.UpdateJobList(list);
            Assert.Empty(list.Items);
        }

        [Fact]
        public void SuspendResumeAndCancelActOnTheJob()
        {
            string name = Guid.NewGuid() + ".bin";
            Bits.DownloadURL(Url + "slow/" + name);
            ListView list = new ListView();
            WaitFor(() => { Bits.UpdateJobList(list); return list.Items[0].SubItems[2].Text == "50.0%"; });
            // Suspending before Release makes the transfer thread see Suspended at its next read
            // and stop without writing the second half; the pause gives it time to stop.
            Bits.Suspend(list.Items[0]);
            Release.Set();
            Thread.Sleep(500);
            Bits.UpdateJobList(list);
            Assert.Equal(new[] { "Suspended", "50.0%" }, Row(list.Items[0]).Skip(1).Take(2));
            // Resuming asks for bytes from 100000 on. This server ignores ranges and answers 200
            // with the whole body, so the transfer starts the partial file over and still ends
            // Transferred.
            Bits.Resume(list.Items[0]);
            WaitFor(() => { Bits.UpdateJobList(list); return list.Items[0].SubItems[1].Text == "Transferred"; });
            Bits.Cancel(list.Items[0]);
            Bits.UpdateJobList(list);
            Assert.Empty(list.Items);
            Assert.Empty(Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "*" + name + "*"));
        }

        [Fact]
        public void DownloadURLThrowsOnABadURLAndMakesNoJob()
        {
            Assert.ThrowsAny<Exception>(() => Bits.DownloadURL(""));
            Assert.ThrowsAny<WebException>(() => Bits.DownloadURL("http://127.0.0.1:1/file.bin"));
            Assert.Empty(Manager.GetListofJobs());
        }

        [Fact]
        public void DownloaderThrowsWhileTheLicenceRefuses()
        {
            // LicenseKey.rOk returns false, and the test expects the handler to refuse by
            // throwing, with no job made.
            IDownloadManager manager = new Downloader();
            IntPtr bindInfo = IntPtr.Zero;
            Assert.ThrowsAny<Exception>(() => manager.Download(UrlMoniker.For(Url + "file.bin"), null, 0, 0, ref bindInfo, null, null, 0));
            Assert.Empty(Manager.GetListofJobs());
        }

        // RenmeNo

        [Fact]
        public void RefreshJobListAddsUpdatesAndRemovesRows()
        {
            // The form's constructor sets JobAsItem.View and JobAsItem.Items, which the calls
            // below use.
            using (new RenmeNo.RenmeNo())
            {
                Job job = Manager.CreateJob("file.bin");
                job.AddFile(NewTempPath(), Url + "file.bin");
                job.Description = "from the test";
                JobAsItem.RefreshJobList();
                JobAsItem item = (JobAsItem)JobAsItem.Items[0];
                // While the file's size is unknown the row shows 0% and Unknown; the test expects
                // image index 2 for the new suspended job.
                Assert.Equal(new[] { "file.bin", "0%", "Unknown", "from the test" }, Row(item));
                Assert.Equal(2, item.ImageIndex);
                job.ResumeJob();
                WaitFor(() => job.State == JobState.Transferred);
                JobAsItem.RefreshJobList();
                // The refresh must update the existing row rather than replace it.
                Assert.Same(item, JobAsItem.Items[0]);
                Assert.Equal(new[] { "file.bin", "100%", "0 MB", "from the test" }, Row(item));
                Assert.Equal(10, item.ImageIndex);
                Job second = Manager.CreateJob("second");
                JobAsItem.RefreshJobList();
                job.Cancel();
                second.Cancel();
                JobAsItem.RefreshJobList();
                Assert.Empty(JobAsItem.Items);
            }
        }

        [Fact]
        public void OverallProgressLeavesOutJobsOfUnknownSize()
        {
            decimal total;
            Manager.CreateJob("unknown").AddFile(NewTempPath(), Url + "a");
            Assert.Equal(0, Statistics.OverallProgress(100, out total));
            Assert.Equal(0, total);
            Job known = Manager.CreateJob("known");
            // The size is recorded from the response length, 200000, and the transfer halts at
            // 100000, so on a scale of 100 the result is 50.
            known.AddFile(NewTempPath(), Url + "slow/b");
            known.ResumeJob();
            WaitFor(() => known.Progress.BytesTransferred == Data.Length / 2);
            Assert.Equal(50, Statistics.OverallProgress(100, out total));
            Assert.Equal(Data.Length, total);
        }

        [Fact]
        public void TransferRateStrIsNoneThenMeasuringThenKBPerSecond()
        {
            Assert.Equal("Idle Bandwitch Utilization: (None)", Statistics.TransferRateStr());
            Job job = Manager.CreateJob("slow");
            job.AddFile(NewTempPath(), Url + "slow/c");
            job.ResumeJob();
            // While the job waits at halfway the rate is still being measured; after about three
            // seconds with no new bytes the test expects 0 KB/s.
            WaitFor(() => job.State == JobState.Transferring);
            Assert.Equal("Idle Bandwitch Utilization: (Measuring)", Statistics.TransferRateStr());
            Thread.Sleep(3100);
            Assert.Equal("Idle Bandwidth Utilization: 0 KB/s", Statistics.TransferRateStr());
        }
    }
}
