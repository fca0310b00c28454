using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Msdn.Samples.BITS;

namespace RenmeNo
{
	/// <summary>
	/// A bits job formatted for use in a listview.
	/// </summary>
	internal class JobAsItem : ListViewItem
	{
		/// <summary>
		/// A reference to the items collection of the listview this will appear in.
		/// </summary>
		public static ListView.ListViewItemCollection Items;
		/// <summary>
		/// The ListView control that this will appear in.
		/// </summary>
		public static ListView View;

		/// <summary>
		/// The GUID given by bits.
		/// </summary>
		public Guid JobGuid;
		/// <summary>
		/// Whether this job has been recently confirmed to exist.
		/// </summary>
		public bool Validated = true;
		/// <summary>
		/// A reference to the bits Job object.
		/// </summary>
		public Job Job;

		/// <summary>
		/// Gets a new list of jobs from BITS,
		/// and organizes the ones currently displayed.
		/// </summary>
		public static void RefreshJobList()
		{
			// Refresh is a mark-and-sweep: every displayed item is marked invalid, each job BITS
			// still reports marks its item valid again, and whatever stays unmarked is removed, so
			// the three calls must keep this order.
			JobCollection newList = RenmeNo.bitsManager.GetListofJobs();
			// Repainting is held off until EndUpdate so the list is not redrawn for each change.
			View.BeginUpdate();
			InvalidateAll();
			foreach (Job a in newList)
			{
				Validate(a);
			}
			RemoveInvalid();
			View.EndUpdate();
		}
		/// <summary>
		/// Sets JobAsItem.Validated to false on each displayed job.
		/// </summary>
		private static void InvalidateAll()
		{
			foreach (JobAsItem thisItem in Items)
			{
				thisItem.Validated = false;
			}
		}
		/// <summary>
		/// Chooses the best icon based on Job state.
		/// </summary>
		private static void StateIcon(JobAsItem I)
		{
			switch(I.Job.State)
			{
				case JobState.Connecting:
					I.ImageIndex = 6;
					break;
				case JobState.Error:
					I.ImageIndex = 7;
					break;
				case JobState.Queued:
					I.ImageIndex = 0;
					break;
				case JobState.Suspended:
					I.ImageIndex = 2;
					break;
				case JobState.Transferred:
					I.ImageIndex = 10;
					break;
				case JobState.Transferring:
					I.ImageIndex = 9;
					break;
				case JobState.TransientError:
					I.ImageIndex = 8;
					break;
				// Other states leave the current icon in place.
				default:
					break;
			}
		}
		/// <summary>
		/// For this Bits Job, Find it's JobAsItem, or Add it first.
		/// </summary>
		private static void Validate(Job J)
		{
			string ProgressText;
			foreach (JobAsItem thisItem in Items)
			{
				// Items are matched to jobs by GUID, not by display name.
				if (thisItem.JobGuid.CompareTo(J.ID) == 0)
				{
					/*We found the JobAsItem*/
					ProgressText = "100%";
					// A job with no known total size shows "100%", which also keeps the division
					// from running with a zero divisor.
					if (J.Progress.BytesTotal > 0)
						ProgressText = Math.Round((J.Progress.BytesTransferred) / (J.Progress.BytesTotal) * 100, 1) + "%";
					StateIcon(thisItem);
					thisItem.SubItems[1].Text = ProgressText;
					thisItem.SubItems[2].Text = Statistics.strSize(J.Progress.BytesTotal);
					// Marking the item valid keeps RemoveInvalid from dropping it.
					thisItem.Validated = true;
					return;
				}
			}
			// New items start with Validated true, so they survive this refresh's RemoveInvalid.
			Items.Add(new JobAsItem(J));
		}
		/// <summary>
		/// Removes the items that were not validated.
		/// </summary>
		private static void RemoveInvalid()
		{
			// A copy of the items, as removing from the collection being walked skips the next one.
			foreach (JobAsItem thisItem in new ArrayList(Items))
			{
				if (!thisItem.Validated)
				{
					thisItem.Remove();
				}
			}
		}
		/// <summary>
		/// Creates an item with the formatting required for the listview.
		/// </summary>
		/// <param name="bitsJob">The job that is being formatted and added.</param>
		public JobAsItem(Job bitsJob)
		{
			string ProgressText = "100%";
			if (bitsJob.Progress.BytesTotal > 0)
				ProgressText = Math.Round((bitsJob.Progress.BytesTransferred) / (bitsJob.Progress.BytesTotal) * 100, 1) + "%";
			this.Text = bitsJob.DisplayName;
			// Subitem order matters: Validate writes progress to index 1 and size to index 2, and
			// the description sits at index 3.
			this.SubItems.Add(ProgressText);
			this.SubItems.Add(Statistics.strSize(bitsJob.Progress.BytesTotal));
			this.SubItems.Add(bitsJob.Description);
			this.Tag = bitsJob;
			this.Job = bitsJob;
			StateIcon(this);
			this.JobGuid = bitsJob.ID;
		}
	}
}
