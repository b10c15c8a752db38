/*
 * Gives callers a daemon builder over the same service collection through a callback; a null
 * callback is skipped and nothing is registered.
 */
using Sysato.AspNetCore;
using System;

namespace Sysato.Daemon
{
    public static class SysatoBuilderExtensions
    {
        public static ISysatoBuilder AddDaemon(this ISysatoBuilder sysatoBuilder, Action<ISysatoDaemonBuilder> configure)
        {
            var builder = new SysatoDaemonBuilder(sysatoBuilder.Services);
            configure?.Invoke(builder);
            return sysatoBuilder;
        }
    }
}
