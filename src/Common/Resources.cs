/*
 * Holds constant error messages for unknown errors, responses that are not JSON, and responses
 * missing the expected content.
 */
namespace Brimeto.Connect.Client.Common
{
    internal static class Resources
    {
        public const string ErrorMessageUnknown = @"Unknown error";

        public const string ResponseNotSupportedFormat = @"Http response content is not in JSON format.";

        public const string BrimetoConnectClientNoResponseContent = @"The server did not provide a response with the expected content.";
    }
}
