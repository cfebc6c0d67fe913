/*
 * Brings user settings over from a previous version if needed, then fills the page with network,
 * service, share and remote-access data, one after another.
 */
using System.Threading.Tasks;
using Jellyfish_Connect.Properties;

namespace Jellyfish_Connect
{
    public static class StartUp
    {
        /// <summary>
        /// This is read once, when the class is first used, so a later change to
        /// AppData.Instance.isDebug is not seen here.
        /// </summary>
        private static bool isDebug = AppData.Instance.isDebug;

        /// <summary>
        /// Carries the settings of an earlier version over, then pushes the page its data.
        /// </summary>
        public static async Task run()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: run()\nFrom file: StartUp.cs");
            }

            // Clearing and saving the flag keeps later starts from copying the old settings over
            // again.
            if (Settings.Default.UpgradeRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }

            await NetworkInterfaces.syncFrontEnd();
            await Setup.getServices();
            await Shares.syncFrontEnd();
            // This call is synchronous and runs PowerShell commands, so it blocks the calling
            // thread until they finish.
            RemoteAccess.syncFrontEnd();
        }
    }
}
