/*
 * Runs ClientService as a Windows service through Topshelf, with log4net logging, and starts an
 * OWIN web app at the configured URL before the service is registered. Topshelf builds the service
 * and calls StartService when the service starts and StopService when it stops.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Reflection;
using Microsoft.Owin.Hosting;
using Topshelf;
using Topshelf.Log4Net;

namespace RALRAREX.ClientService
{
    static class Program
    {
        public static void Main(string[] args)
        {
            HostFactory.Run(config =>
            {
                // The URL comes from the WebAppUrl key of the ClientService config section; an
                // empty or absent value skips the web host, but the service still runs.
                var appUrl = (ConfigurationManager.GetSection("ClientService") as NameValueCollection).Get("WebAppUrl");

                // Start OWIN host 
                if (!string.IsNullOrEmpty(appUrl))
                {
                    WebApp.Start(appUrl);
                }
                config.UseLog4Net("log4net.config");
                config.Service<ClientService>(settings =>
                {
                    settings.ConstructUsing(name => new ClientService());
                    settings.WhenStarted(service => service.StartService());
                    settings.WhenStopped(service => service.StopService());
                });

                // The service name and display name are both the executing assembly's name.
                config.SetServiceName(Assembly.GetExecutingAssembly().GetName().Name);
                config.SetDisplayName(Assembly.GetExecutingAssembly().GetName().Name);

                // The service runs under the LocalService account and is set to start
                // automatically.
                config.RunAsLocalService();
                config.StartAutomatically();
            });
        }
    }
}
