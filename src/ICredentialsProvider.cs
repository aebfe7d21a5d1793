using System.Net.Http;
using System.Threading.Tasks;
namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Represents an abstraction of a class capable of performing credential
    /// and authorization inquiries on a <see cref="HttpRequestMessage"/>.
    /// </summary>
    public interface ICredentialsProvider
    {
        /// <summary>
        /// Authorizes the client to access the Http resource by adding an 
        /// authorization header as per Oauth2.
        /// </summary>
        Task AuthorizeAsync(HttpRequestMessage request);

        /// <summary>
        /// Invalidates any previous authorization and reauthorizes the client
        /// to access the resource.
        /// </summary>
        Task InvalidateAndAuthorizeAsync(HttpRequestMessage request, HttpResponseMessage response);
    }
}
