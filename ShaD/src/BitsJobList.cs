/*
 * Rebuilds a ListView of BITS jobs while keeping the user's selection. SaveSelected records the ID
 * of the single selected job, suspends drawing and clears the rows. AddJob then appends one row
 * per job and keeps the Job in the row's Tag. RestoreSelected reselects the row whose job ID
 * matches and resumes drawing. The calls must run in that order, since only RestoreSelected ends
 * the update that SaveSelected begins.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Msdn.Samples.BITS;

namespace ShaD
{
    public class BitsJobList
    {
        ListView List;
        Guid Selected = new Guid();

        // Pass in the ListView
        public BitsJobList(ListView View)
        {
            List = View;
        }
        public void SaveSelected()
        {
            // With no row or several rows selected, the stored ID is reset.
            if (List.SelectedItems.Count == 1)
            {
                this.Selected = ((Job)List.SelectedItems[0].Tag).ID;
            }
            else
            {
                this.Selected = new Guid();
            }
            List.BeginUpdate();
            List.Items.Clear();
        }
        public void RestoreSelected()
        {
            foreach (ListViewItem lvI in List.Items)
            {
                Guid tag = ((Job)lvI.Tag).ID;

                if (tag.CompareTo(this.Selected) == 0)
                {
                    lvI.Selected = true;
                }
            }
            List.EndUpdate();
        }
        static string strSize(Job j)
        {
            // Converts bytes to megabytes with two decimals: 1,572,864 bytes gives 1.5 MB.
            return Math.Round((double)j.Progress.BytesTotal / (1024.0 * 1024.0), 2) + " MB";
        }
        public void AddJob(Job bitsJob)
        {
            string Progress = "100%";
            if (bitsJob.Progress.BytesTotal > 0)
            {
                Progress = Math.Round((bitsJob.Progress.BytesTransferred / bitsJob.Progress.BytesTotal) * 100, 1) + "%";
            }
            // Add to the list
            ListViewItem lvI = List.Items.Add(bitsJob.DisplayName);
            lvI.SubItems.Add(bitsJob.State.ToString());
            lvI.SubItems.Add(Progress);
            lvI.SubItems.Add(bitsJob.Description);
            lvI.SubItems.Add(strSize(bitsJob));

            // The Tag holds the Job so RestoreSelected and the actions in Bits can reach it.
            lvI.Tag = bitsJob;
        }
    }
}
