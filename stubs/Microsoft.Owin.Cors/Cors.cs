// Stand-in for Microsoft.Owin.Cors, which is not served: only the allow-all policy.
using Microsoft.Owin.Cors;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>
        /// Any origin, header and method, with credentials.
        /// </summary>
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        /// <summary>
        /// Lets every origin in, and answers preflight requests itself.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            // The options argument is ignored, so every call acts as AllowAll; the public
            // middleware follows the policy that the given options provide.
            return app.Use(new Func<AppFunc, AppFunc>(next => environment =>
            {
                var request = (IDictionary<string, string[]>)environment["owin.RequestHeaders"];
                var response = (IDictionary<string, string[]>)environment["owin.ResponseHeaders"];
                if (!request.TryGetValue("Origin", out var origin))
                {
                    return next(environment);
                }

                response["Access-Control-Allow-Origin"] = origin;
                response["Access-Control-Allow-Credentials"] = new[] { "true" };
                if ((string)environment["owin.RequestMethod"] != "OPTIONS" || !request.TryGetValue("Access-Control-Request-Method", out var method))
                {
                    return next(environment);
                }

                response["Access-Control-Allow-Methods"] = method;
                if (request.TryGetValue("Access-Control-Request-Headers", out var headers))
                {
                    response["Access-Control-Allow-Headers"] = headers;
                }
                return Task.CompletedTask;
            }));
        }
    }
}
