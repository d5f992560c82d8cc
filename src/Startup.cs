using Owin;
using System.Web.Http;
using System.Runtime.CompilerServices;

namespace NoahServerService
{
    /// <summary>
    /// Class Startup.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Configurations the specified application.
        /// </summary>
        /// <param name="appBuilder">The application.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Configuration(IAppBuilder appBuilder)
        {
        }
    }
}
