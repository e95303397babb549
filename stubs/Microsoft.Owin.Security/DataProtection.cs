// Stand-in for the part of Microsoft.Owin.Security 2.1.0, which is not served, that SignalR.Core
// uses. No host here offers data protection, so SignalR takes its Mono path and protects with its
// own default.
using Owin;
using System;

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);

        byte[] Unprotect(byte[] protectedData);
    }

    public interface IDataProtectionProvider
    {
        IDataProtector Create(params string[] purposes);
    }

    public static class AppBuilderExtensions
    {
        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            app.Properties.TryGetValue("security.DataProtectionProvider", out var provider);

            return provider as IDataProtectionProvider;
        }
    }

    /// <summary>
    /// Windows' DPAPI, which is not here; SignalR creates it only off Mono.
    /// </summary>
    public class DpapiDataProtectionProvider : IDataProtectionProvider
    {
        public DpapiDataProtectionProvider(string appName)
        {
        }

        public IDataProtector Create(params string[] purposes)
        {
            throw new PlatformNotSupportedException("DPAPI is Windows' own.");
        }
    }
}
