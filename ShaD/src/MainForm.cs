/*
 * Lets the user start a download by URL and resume, suspend, cancel or complete the selected job,
 * each through a Bits method. The list is redrawn with Bits.UpdateJobList every second and after
 * each button. AddButton builds every button and runs its action inside a try, so a failing action
 * shows its message with the button's caption as the title.
 */
using System;
using System.Windows.Forms;

namespace ShaD
{
    /// <summary>
    /// The download manager window: the job list, a URL to download, and the actions on the
    /// selected job.
    /// </summary>
    public class MainForm : Form
    {
        ListView JobList = new ListView();
        TextBox UrlBox = new TextBox();
        FlowLayoutPanel Bar = new FlowLayoutPanel();
        Timer RefreshTimer = new Timer();

        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }

        public MainForm()
        {
            Text = "ShaD";
            Width = 760;
            JobList.View = View.Details;
            JobList.FullRowSelect = true;
            JobList.MultiSelect = false;
            JobList.Dock = DockStyle.Fill;
            foreach (string column in new[] { "Name", "State", "Progress", "Description", "Size" })
            {
                JobList.Columns.Add(column, 120);
            }
            Bar.Dock = DockStyle.Top;
            Bar.AutoSize = true;
            UrlBox.Width = 300;
            Bar.Controls.Add(UrlBox);
            AddButton("Download", () => Bits.DownloadURL(UrlBox.Text));
            // Each button takes its caption from the method's name, giving Resume, Suspend, Cancel
            // and Complete.
            foreach (Action<ListViewItem> action in new Action<ListViewItem>[] { Bits.Resume, Bits.Suspend, Bits.Cancel, Bits.Complete })
            {
                // With no row selected the click does nothing. C# gives the loop variable action a
                // fresh copy on each pass, so each button calls its own method.
                AddButton(action.Method.Name, () => { foreach (ListViewItem item in JobList.SelectedItems) action(item); });
            }
            // The list goes in before the bar because docking starts from the last control added,
            // so the bar takes the top and the list fills the rest.
            Controls.Add(JobList);
            Controls.Add(Bar);
            RefreshTimer.Interval = 1000;
            RefreshTimer.Tick += delegate { Bits.UpdateJobList(JobList); };
            RefreshTimer.Start();
        }

        /// <summary>
        /// A failed action, such as a bad URL, shows its error and leaves the window as it is.
        /// </summary>
        void AddButton(string text, Action action)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            button.Click += delegate
            {
                try
                {
                    action();
                    // This refresh makes the change show at once and is skipped when the action
                    // throws.
                    Bits.UpdateJobList(JobList);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, text);
                }
            };
            Bar.Controls.Add(button);
        }
    }
}
