namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Represents configuration of retry policy.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Not relevant.")]
    public interface IRetryConfig
    {
        /// <summary>
        /// The initial delay in milliseconds.
        /// </summary>
        int BaseDelay { get; }

        /// <summary>
        /// The maximum allowed delay in milliseconds.
        /// </summary>
        int MaxDelay { get; }

        /// <summary>
        /// Maximum number of retries.
        /// </summary>
        int MaxErrorRetry { get; }
    }
}
