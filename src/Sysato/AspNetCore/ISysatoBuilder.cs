using Microsoft.Extensions.DependencyInjection;

namespace Sysato.AspNetCore
{
    /// <summary>
    /// Exposes the service collection to the extension methods that register Sysato's parts.
    /// </summary>
    public interface ISysatoBuilder
    {
        IServiceCollection Services { get; }
    }
}
