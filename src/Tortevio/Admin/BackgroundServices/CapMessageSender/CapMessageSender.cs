/*
 * Drains an EF Core outbox table into a message topic from a timer. Start creates a one-second
 * timer; each tick opens a fresh DI scope, resolves the nested worker and hands it the sender. The
 * worker reads up to 100 rows, publishes each and moves it to the history table, saving once per
 * row. The sender's enabled flag, checked by the worker before every row, is how Stop keeps later
 * rows unsent. A failed row aborts the rest of its batch, and the next tick retries from the
 * lowest Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Moonlit;
using Moonlit.DependencyInjection;
using Moonlit.EntityFrameworkCore.CapMessaging;
using Moonlit.Messaging;
using Moonlit.Timers;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;

namespace Tortevio.Admin.BackgroundServices.CapMessageSender
{
    /// <summary>
    /// Polls the outbox table once a second and publishes queued messages in Id order; Stop
    /// suppresses publishing and stops the timer.
    /// </summary>
    public class CapMessageSender<TDbContext> : ITransientDependency
        where TDbContext : DbContext
    {
        public IServiceProvider ServiceProvider { get; set; }
        public ILogger<CapMessageSender<TDbContext>> Logger { get; set; }

        public CapMessageSender(
            IServiceProvider serviceProvider,
            ILogger<CapMessageSender<TDbContext>> logger)
        {
            ServiceProvider = serviceProvider;
            Logger = logger;
        }

        private ConcurrentTimer _timer;

        private bool _isEnabled;

        public void Start()
        {
            _timer = new ConcurrentTimer(Logger, 1000);
            _timer.Interval = 1000;
            _timer.Elapsed += MyOnTimer;
            _timer.Start();
            _isEnabled = true;
        }

        private void OnWork()
        {
            // Each tick resolves the worker in its own scope, so scoped dependencies are disposed
            // when the tick ends.
            using (var scope = ServiceProvider.CreateScope())
            {
                var capGuardWorker = scope.ServiceProvider.GetRequiredService<CapMessageDatabaseGuardWorker<TDbContext>>();
                capGuardWorker.SendMessages(this);
            }
        }

        private void MyOnTimer(object sender, ConcurrentTimerElapsedEventArgs e)
        {
            try
            {
                OnWork();
            }
            catch (Exception ex)
            {
                // Holds this tick for half a second before logging the failure.
                Thread.Sleep(500);
                Logger.LogError(Constants.LogEventCheckCapConfig, ex, "发生错误");
            }
        }

        public void Stop()
        {
            // Once disabled, a tick that still runs leaves its remaining rows queued.
            _isEnabled = false;
            _timer?.Stop();
            // The pause only blocks the caller for 200 ms; it does not wait for a running tick to
            // finish.
            Thread.Sleep(200);
        }

        /// <summary>
        /// Resolved anew on every tick; it keeps no enabled state of its own and reads the flag
        /// from the sender passed in.
        /// </summary>
        public class CapMessageDatabaseGuardWorker<T1> : ITransientDependency
            where T1 : DbContext
        {
            private readonly ILogger _logger;
            public CapMessageDatabaseGuardWorker(
                IMessageTopic messageTopic, 
                T1 dbContext,
                ILogger<CapMessageSender<TDbContext>.CapMessageDatabaseGuardWorker<T1>> logger)
            {
                _logger = logger;
                MessageTopic = messageTopic;
                DbContext = dbContext;
            }

            public IMessageTopic MessageTopic { get; }
            public T1 DbContext { get; }

            public void SendMessages(CapMessageSender<T1> sender)
            {
                // Oldest rows go first, at most 100 per tick; for example, 250 queued rows with no
                // failures take three ticks (100, 100, 50).
                var capMessages = DbContext.Set<CapMessage>().OrderBy(x => x.Id).Take(100).ToList();

                if (!capMessages.Any())
                {
                    return;
                }

                foreach (var capMessage in capMessages)
                {
                    try
                    {
                        // After Stop the row is neither published nor archived: it stays queued.
                        if (sender._isEnabled)
                        {
                            // The payload is parsed into an untyped Json.NET token, and the
                            // message id comes from the row Id, so row 42 is sent as cap:42.
                            MessageTopic.PublishMessage(
                            capMessage.ExchangeName,
                            JsonConvert.DeserializeObject(capMessage.MessagePayload),
                            new MessageOptions
                            {
                                MsgId = "cap:" + capMessage.Id,
                                MessageType = capMessage.MessageType
                            });

                            DbContext.Set<CapMessage>().Remove(capMessage);
                            DbContext.Set<CapMessageHistory>().Add(CapMessageHistory.Create(capMessage));
                            // Saving per row means a publish followed by a failed save leaves that
                            // row queued, and a later tick republishes it under the same id.
                            DbContext.SaveChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "fail to post message, message data: " + capMessage.MessagePayload + ", message exchangeName: " + capMessage.ExchangeName);
                        // Rethrowing stops the batch at the failing row; the timer handler logs it
                        // again, and the next tick starts over from the lowest Id.
                        throw;
                    }
                }

            }

        }



    }
}
