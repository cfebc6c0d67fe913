/*
 * Three wrappers call the page's alert functions through the web view held by AppData and await
 * each script run. AppData.Instance.webView must be assigned first, or each call throws a
 * NullReferenceException.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Shows the page's alerts; the text reaches the script as a JSON string literal.
    /// </summary>
    public static class Alert
    {
        public static async Task showCodeAsync(string code)
        {
            // Serializing turns the text into a quoted, escaped literal, so quotes or line breaks
            // in it cannot end the call early. A null argument becomes the literal null.
            await AppData.Instance.webView.ExecuteScriptAsync("window.showAlertCode(" + JsonConvert.SerializeObject(code) + ")");
        }

        public static async Task showMessageAsync(string message)
        {
            await AppData.Instance.webView.ExecuteScriptAsync("window.showMessage(" + JsonConvert.SerializeObject(message) + ")");
        }

        public static async Task showErrorAsync(string error)
        {
            await AppData.Instance.webView.ExecuteScriptAsync("window.showError(" + JsonConvert.SerializeObject(error) + ")");
        }
    }
}
