using Microsoft.Owin.Cors;
using Owin;

namespace RALRAREX.ClientService
{
    public class Startup
    {
        // This code configures Cross Origin Resource Sharing (CORS) and SignalR
        public void Configuration(IAppBuilder app)
        {
            // OWIN runs middleware in registration order, so CORS must come before SignalR to
            // apply to its requests.
            app.UseCors(CorsOptions.AllowAll);
            app.MapSignalR();
        }
    }
}
