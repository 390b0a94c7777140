using System;
using System.Web;
using System.Web.Hosting;
using WebService.Workers;

namespace WebService
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // Mono's hosts accept QueueBackgroundWorkItem only once its internal BareApplicationHost
            // exists in the application domain; its constructor registers it.
            var bareHost = typeof(HostingEnvironment).Assembly.GetType("System.Web.Hosting.BareApplicationHost");
            if (bareHost != null) Activator.CreateInstance(bareHost, true);

            HostingEnvironment.QueueBackgroundWorkItem(cancellationToken => Startup.Run(cancellationToken));
        }
    }
}
