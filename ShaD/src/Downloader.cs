/*
 * Reads the requested URL from the moniker's display name. When briefnt.LicenseKey.rOk() returns
 * true and Ctrl is held on an http or https link, it queues the file in a BITS job that saves it
 * to a hidden per-host folder under local application data, then shows the job state. Any other
 * request ends in an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using Microsoft.Msdn.Samples.BITS;

namespace ShaD
{
	[ComVisible(true)]
	[GuidAttribute("8F06E593-1947-4ad6-B7E7-A4AE77171A9A")]
	public class Downloader : IDownloadManager
	{
		public static Microsoft.VisualBasic.Devices.Keyboard Keyb = new Microsoft.VisualBasic.Devices.Keyboard();

		[STAThread()]
		public int Download(IMoniker pmk, IBindCtx pbc, uint dwBindVerb, int grfBINDF, ref IntPtr pBindInfo, string pszHeaders, string pszRedir, uint uiCP)
		{
			string url = ExtractUrl(pmk, pbc);
			Uri uri = new Uri(url);
			
			if (briefnt.LicenseKey.rOk() && Keyb.CtrlKeyDown) {
				if(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) {
					string fileName = Path.GetFileName(url.Replace('/', '\\')).Split('?')[0];
					string dlDir = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ShaD");
					string hostDir = Path.Combine(dlDir, uri.Host);
					System.IO.Directory.CreateDirectory(hostDir);
					File.SetAttributes(hostDir, FileAttributes.Hidden);
					string destFilePath = Path.Combine(hostDir, fileName);

					try
					{
						Manager manager = new Manager();

						Job job = manager.CreateJob(fileName);
						job.AddFile(destFilePath, url);
						job.Description = uri.Host;
						job.ResumeJob();
						System.Windows.Forms.MessageBox.Show(fileName + ", Status: " + job.StateString, "New download", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
					}
					catch (Exception exception)
					{
						System.Windows.Forms.MessageBox.Show(fileName + ", " + destFilePath + ", " + url + "; " + exception.Source + ", " + exception.TargetSite, exception.Message);
					}

					// Zero is returned even when the job setup threw, because the catch only shows
					// the error.
					return 0;
				}
			}

			// This is reached for other schemes, a failed rOk check or Ctrl not held; COM interop
			// passes the exception to the caller as a failing HRESULT.
			throw new Exception("");
		}

		public static string ExtractUrl(IMoniker pmk, IBindCtx pbc)
		{
			string url;
			pmk.GetDisplayName(pbc, null, out url);
			return url;
		}
	}
}
