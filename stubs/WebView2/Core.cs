// Stand-in for Microsoft.Web.WebView2.Core (see WebView2.cs): the environment and event arguments
// that the app uses.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    // The app passes no options; the stand-in runs no browser that could take any.
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Ignores browserExecutableFolder and options and never looks for an installed
            // runtime. The real CreateAsync throws when the WebView2 Runtime is missing.
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(int httpStatusCode)
        {
            HttpStatusCode = httpStatusCode;
        }

        public int HttpStatusCode { get; }

        public bool IsSuccess
        {
            get { return HttpStatusCode >= 200 && HttpStatusCode < 300; }
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        public CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }
}
