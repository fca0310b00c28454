using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ShaD
{
	/// <summary>
	/// The COM interface a browser calls for each download it hands to a download manager.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("988934A4-064B-11D3-BB80-00104B35E7F9")]
	public interface IDownloadManager
	{
		[PreserveSig]
		int Download(IMoniker pmk, IBindCtx pbc, uint dwBindVerb, int grfBINDF, ref IntPtr pBindInfo, [MarshalAs(UnmanagedType.LPWStr)] string pszHeaders, [MarshalAs(UnmanagedType.LPWStr)] string pszRedir, uint uiCP);
	}
}
