// Stand-in for the Microsoft.AspNet.WebApi.Owin package, which no registry serves here.
using System.Web.Http;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Hands each request of the host to ASP.NET Web API, configured by <paramref name="configuration"/>.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}
