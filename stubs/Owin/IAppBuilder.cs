// Stand-in for the Owin package, which no registry serves here: only the members this project calls.
namespace Owin
{
    /// <summary>
    /// Collects the middleware that the startup class hands to the host.
    /// </summary>
    public interface IAppBuilder
    {
        /// <summary>
        /// Adds a middleware: here an HttpMessageHandler that answers every request.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}
