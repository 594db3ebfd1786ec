namespace Failsafe.Licensing.Verify
{
    /// <summary>
    /// Interface for storing and retrieving client license state.
    /// Applications can implement this interface to customize storage.
    /// </summary>
    public interface ILicenseStorage
    {
        /// <summary>
        /// Load the persisted license state for an application
        /// </summary>
        /// <param name="appId">Application identifier</param>
        /// <returns>Stored license state, or null if not found</returns>
        StoredLicenseState? LoadState(string appId);

        /// <summary>
        /// Save the license state for an application
        /// </summary>
        /// <param name="appId">Application identifier</param>
        /// <param name="state">License state to save</param>
        void SaveState(string appId, StoredLicenseState state);

        /// <summary>
        /// Clear the stored state for an application
        /// </summary>
        /// <param name="appId">Application identifier</param>
        void ClearState(string appId);
    }
}
