/*
 * Hides the page's loading screen by running window.hideLoader in the shared web view.
 */
using System.Threading.Tasks;

namespace Jellyfish_Connect
{
    public static class AppLoader
    {
        public static async Task hide()
        {
            await AppData.Instance.webView.ExecuteScriptAsync("window.hideLoader()");
        }
    }
}
