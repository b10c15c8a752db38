/*
 * Checks the builder extensions. AddDaemon should pass its callback a daemon builder over the same
 * service collection and hand back the original builder. AddBackgroundDaemons should register
 * background services from an assembly as singleton hosted services. The Daemon types declared
 * here are the scan targets for the second test.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Sysato.AspNetCore;
using Sysato.Daemon;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tortevio.Admin.Tests
{
    public class Daemon : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }

    public abstract class AbstractDaemon : Daemon
    {
    }

    public class GenericDaemon<T> : Daemon
    {
    }

    public class DaemonTests
    {
        [Fact]
        public void AddDaemon_configures_a_daemon_builder_over_the_same_services_and_returns_the_builder()
        {
            var builder = new SysatoBuilder(new ServiceCollection());
            ISysatoDaemonBuilder daemon = null;

            Assert.Same(builder, builder.AddDaemon(d => daemon = d));
            Assert.Same(builder.Services, daemon.Services);
            // A null callback must be accepted and still return the builder.
            Assert.Same(builder, builder.AddDaemon(null));
        }

        [Fact]
        public void AddBackgroundDaemons_registers_each_concrete_daemon_once_as_a_singleton()
        {
            var daemon = new SysatoDaemonBuilder(new ServiceCollection());

            daemon.AddBackgroundDaemons(typeof(Daemon).Assembly);
            // Scanning twice checks that repeated registration adds no duplicates.
            daemon.AddBackgroundDaemons(typeof(Daemon).Assembly);

            // Only Daemon is expected: AbstractDaemon is abstract and GenericDaemon<T> is an open
            // generic, so neither may be registered.
            var registered = Assert.Single(daemon.Services);
            Assert.Equal((typeof(IHostedService), typeof(Daemon), ServiceLifetime.Singleton),
                (registered.ServiceType, registered.ImplementationType, registered.Lifetime));
        }
    }
}
