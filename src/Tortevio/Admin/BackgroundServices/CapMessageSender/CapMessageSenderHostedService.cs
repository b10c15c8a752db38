/*
 * Ties the sender to the host's lifetime. ExecuteAsync starts the timer and completes at once, so
 * publishing runs on timer ticks rather than on the returned task. StopAsync is overridden without
 * calling the base, so halting relies on Stop, not on the stopping token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Tortevio.Admin.BackgroundServices.CapMessageSender;
using System.Threading;
using System.Threading.Tasks;
using Moonlit.DependencyInjection;

namespace Tortevio.Admin.BackgroundServices.CapMessageSender
{
    public class CapMessageSenderHostedService<TDbContext> : BackgroundService, ITransientDependency
        where TDbContext : DbContext
    {
        private readonly CapMessageSender<TDbContext> _capMessageSender;

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _capMessageSender.Start();
            return Task.CompletedTask;
        }

        public CapMessageSenderHostedService(
            CapMessageSender<TDbContext> capMessageSender)
        {
            _capMessageSender = capMessageSender;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _capMessageSender.Stop();
            return Task.CompletedTask;
        }
    }
}
