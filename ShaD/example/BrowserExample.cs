// Plays the browser's part for the download handler, since no browser runs here: it wraps a URL in
// a moniker whose display name is that URL and hands it to Downloader.Download, as a browser does
// for each download, then says who downloads the file.
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace ShaD
{
    /// <summary>
    /// A URL moniker; GetDisplayName is the one call the handler makes of it.
    /// </summary>
    public class UrlMoniker : RealProxy
    {
        string url;

        public UrlMoniker(string url) : base(typeof(IMoniker))
        {
            this.url = url;
        }

        public static IMoniker For(string url)
        {
            return (IMoniker)new UrlMoniker(url).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            if (call.MethodName != "GetDisplayName")
            {
                return new ReturnMessage(new NotImplementedException(call.MethodName), call);
            }
            return new ReturnMessage(null, new object[] { call.Args[0], call.Args[1], url }, 3, call.LogicalCallContext, call);
        }
    }

    static class BrowserExample
    {
        static void Main(string[] args)
        {
            IDownloadManager manager = new Downloader();
            IntPtr bindInfo = IntPtr.Zero;
            try
            {
                manager.Download(UrlMoniker.For(args[0]), null, 0, 0, ref bindInfo, null, null, 0);
                Console.WriteLine("The download manager took the download.");
            }
            catch (Exception)
            {
                Console.WriteLine("The download manager refused the download: the browser downloads it itself.");
            }
        }
    }
}
