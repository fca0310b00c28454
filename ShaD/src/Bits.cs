/*
 * Fills a ListView with the current BITS jobs, runs job actions on the Job kept in a list item's
 * Tag, and starts background downloads. All of them share one static Manager, and the actions
 * expect items built by BitsJobList.AddJob.
 */
using System.Windows.Forms;
using Microsoft.Msdn.Samples.BITS;

namespace ShaD
{
    public class Bits
    {
        static Manager bitsManager = new Manager();
        public static void UpdateJobList(ListView jobList)
        {
            // Wrapper class around list
            var l = new BitsJobList(jobList);
            // Notes the selected job and clears the rows, so RestoreSelected must follow to
            // reselect it and end the update.
            l.SaveSelected();
            // Add the updated jobs
            foreach (Job bitsJob in bitsManager.GetListofJobs())
            {
                l.AddJob(bitsJob);
            }
            l.RestoreSelected();
        }
        public static void Resume(ListViewItem Item)
        {
            ((Job)Item.Tag).ResumeJob();
        }
        public static void Suspend(ListViewItem Item)
        {
            ((Job)Item.Tag).Suspend();
        }

        public static void Cancel(ListViewItem Item)
        {
            ((Job)Item.Tag).Cancel();
        }

        public static void Complete(ListViewItem Item)
        {
            ((Job)Item.Tag).Complete();
        }

        public static void DownloadURL(string url)
        {
            DownloadInfo d = new DownloadInfo(url);
            d.BackgroundDownload();
        }
    }
}
