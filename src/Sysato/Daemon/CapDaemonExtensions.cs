/*
 * Registers the outbox-publishing background service for a given EF Core context type as a hosted
 * service, returning the collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Tortevio.Admin.BackgroundServices.CapMessageSender;

namespace Sysato.Daemon
{
    public static class CapDaemonExtensions
    {
        public static IServiceCollection AddCapDaemon<TDbContext>(this IServiceCollection services)
            where TDbContext : Microsoft.EntityFrameworkCore.DbContext
        {
            services.AddHostedService<CapMessageSenderHostedService<TDbContext>>();
            return services;
        }
    }
}
