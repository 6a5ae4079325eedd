/*
 * Runs once when the application starts and registers the Web API routes through
 * WebApiConfig.Register.
 */
using System.Web;
using System.Web.Http;
using System.Web.Routing;

namespace CQL
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
