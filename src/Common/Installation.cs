using System;

namespace Brimeto.Connect.Client.Common
{
    /// <summary>
    /// Identifies this installation of the client from run to run.
    /// </summary>
    internal static class Installation
    {
        private const string InstallationIdSetting = "InstallationId";

        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Returns the ID of this installation, creating and saving a new one when the storage holds none.
        /// </summary>
        public static string GetApplicationInstallationId()
        {
            // The lock keeps two threads from each creating an ID. It does not cover other
            // processes.
            lock (SyncRoot)
            {
                // A new storage on each call rereads the file, so an ID saved by an earlier run is
                // found.
                IApplicationStorage storage = new ApplicationStorage();
                if (!storage.TryReadSetting(InstallationIdSetting, out string installationId))
                {
                    installationId = Guid.NewGuid().ToString();
                    storage.WriteSetting(InstallationIdSetting, installationId);
                    storage.Save();
                }
                return installationId;
            }
        }
    }
}
