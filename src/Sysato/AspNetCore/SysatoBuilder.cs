/*
 * Holds the service collection passed to the constructor so that extension methods can register
 * services onto it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Sysato.AspNetCore
{
    public class SysatoBuilder : ISysatoBuilder
    {
        public IServiceCollection Services { get; }

        public SysatoBuilder(IServiceCollection services)
        {
            Services = services;
        }
    }
}
