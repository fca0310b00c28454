/*
 * Shows the user's jobs in a window that redraws itself each second. The constructor builds a
 * detail list, a progress bar and a rate label, and hands the list and its rows to JobAsItem. A
 * timer then calls JobAsItem.RefreshJobList, Statistics.OverallProgress and
 * Statistics.TransferRateStr in turn on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Msdn.Samples.BITS;

namespace RenmeNo
{
	/// <summary>
	/// The job viewer window: the jobs with their icons, the overall progress and the transfer rate.
	/// </summary>
	public class RenmeNo : Form
	{
		public static Manager bitsManager = new Manager();
		ListView JobList = new ListView();
		ProgressBar Overall = new ProgressBar();
		Label Rate = new Label();
		Timer RefreshTimer = new Timer();

		[STAThread]
		static void Main()
		{
			Application.Run(new RenmeNo());
		}

		public RenmeNo()
		{
			Text = "RenmeNo";
			Width = 600;
			JobList.View = View.Details;
			JobList.Dock = DockStyle.Fill;
			foreach (string column in new[] { "Name", "Progress", "Size", "Description" })
			{
				JobList.Columns.Add(column, 140);
			}
			// Blank placeholders for the state icons, indices 0 to 10.
			JobList.SmallImageList = new ImageList();
			for (int i = 0; i < 11; i++)
			{
				JobList.SmallImageList.Images.Add(new Bitmap(16, 16));
			}
			JobAsItem.View = JobList;
			JobAsItem.Items = JobList.Items;
			Overall.Dock = DockStyle.Bottom;
			Rate.Dock = DockStyle.Bottom;
			// The list is added before the bars because docking starts from the last control
			// added, so Rate and then Overall take the bottom edge and the list fills what is
			// left.
			Controls.Add(JobList);
			Controls.Add(Overall);
			Controls.Add(Rate);
			RefreshTimer.Interval = 1000;
			RefreshTimer.Tick += delegate
			{
				decimal total;
				JobAsItem.RefreshJobList();
				Overall.Value = Statistics.OverallProgress(Overall.Maximum, out total);
				Rate.Text = Statistics.TransferRateStr();
			};
			RefreshTimer.Start();
		}
	}
}
