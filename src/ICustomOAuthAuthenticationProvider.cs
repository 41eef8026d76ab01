using System.Threading.Tasks;

namespace Syncfusion.Server.IdentityProvider
{
    /// <summary>
    ///Interface for a custom OAuth authentication provider.
    /// </summary>
    public interface ICustomOAuthAuthenticationProvider
    {

        /// <summary>
        /// Called at the end of a request where an authenticated client identity has been added.
        /// Allows the application to add custom claims for the resource owner
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>Task</returns>
        Task Authenticated(CustomOAuthAuthenticatedContext context);


        /// <summary>
        /// Called at the final stage of a successful Token endpoint request.
        /// An application may implement this call in order to do any final modification of the claims being used to issue access or refresh tokens.
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>Task</returns>
        Task ReturnEndpoint(CustomOAuthReturnEndpointContext context);
    }
}
