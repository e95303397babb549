// Stand-in for the Owin package (assembly Owin 1.0.0), which is not served. It has no strong name,
// so the compiler refuses SignalR.Core's own MapSignalR against it; the MapSignalR here hands on to
// that one at run time, where Mono loads this assembly for SignalR.Core and Microsoft.Owin.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);

        IAppBuilder New();
    }

    public static class SignalRExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder builder)
        {
            var signalR = Type.GetType("Owin.OwinExtensions, Microsoft.AspNet.SignalR.Core", true);

            return (IAppBuilder)signalR.GetMethod("MapSignalR", new[] { typeof(IAppBuilder) }).Invoke(null, new object[] { builder });
        }
    }
}
