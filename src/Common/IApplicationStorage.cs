namespace Brimeto.Connect.Client.Common
{
    /// <summary>
    /// Provides a persistent application storage on the host operating system.
    /// </summary>
    internal interface IApplicationStorage
    {
        /// <summary>
        /// Try to read the setting from storage.
        /// </summary>
        /// <returns>Returns true if setting is found, false otherwise.</returns>
        bool TryReadSetting(string name, out string value);

        /// <summary>
        /// Write the setting in the storage.
        /// </summary>
        void WriteSetting(string name, string value);

        /// <summary>
        /// Save settings in persistent storage.
        /// </summary>
        void Save();
    }
}
