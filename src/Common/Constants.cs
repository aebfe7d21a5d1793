namespace Brimeto.Connect.Client.Common
{
    /// <summary>
    /// CancelAfter takes -1 to mean no timeout; other negative values throw.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// An infinite delay in milliseconds, as <see cref="System.Threading.CancellationTokenSource.CancelAfter(int)"/> takes it.
        /// </summary>
        public const int Infinite = -1;
    }
}
