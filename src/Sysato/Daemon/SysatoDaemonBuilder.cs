/*
 * Supplies the concrete daemon builder and an assembly scan that registers exported hosted-service
 * types as singleton IHostedService entries.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Hosting;

namespace Sysato.Daemon
{
    public class SysatoDaemonBuilder : ISysatoDaemonBuilder
    {
        public IServiceCollection Services { get; }

        public SysatoDaemonBuilder(IServiceCollection services)
        {
            Services = services;
        }  
    }




    public static class SysatoDaemonBuilderExtensions
    {
        public static void AddBackgroundDaemons(this ISysatoDaemonBuilder builder, Assembly assembly)
        {
            // Types with open generic parameters cannot be constructed, so generic services such
            // as CapMessageSenderHostedService<TDbContext> are skipped here and need explicit
            // registration, as AddCapDaemon does.
            var hostedServices = assembly.GetExportedTypes().Where(t => typeof(IHostedService).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters);

            foreach (var hostedService in hostedServices)
            {
                // TryAddEnumerable skips a pair with the same service and implementation type, so
                // scanning an assembly twice adds no duplicates.
                builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton(typeof(IHostedService), hostedService));
            }
        }
    }

}
