namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Represents a Brimeto Connect client
    /// </summary>
    public interface IClient
    {
        /// <summary>
        /// The client configuration.
        /// </summary>
        IClientConfig Config { get; }
    }
}
