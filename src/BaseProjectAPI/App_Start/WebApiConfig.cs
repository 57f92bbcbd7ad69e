/*
 * Registers the single Web API route, so each URL carries a product client id segment between the
 * controller and the action.
 */
using System.Web.Http;

namespace BaseProjectAPI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{productclientid}/{action}"
            );
        }
    }
}
