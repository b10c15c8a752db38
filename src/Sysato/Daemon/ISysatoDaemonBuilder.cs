/*
 * Exposes the service collection that daemon configuration callbacks add their registrations to.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Sysato.Daemon
{
    public interface ISysatoDaemonBuilder
    {
        IServiceCollection Services { get; }
    }

  
}
