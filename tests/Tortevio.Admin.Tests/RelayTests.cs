/*
 * Runs the relay end to end. Each test builds the program's host on a fresh SQLite file, records
 * the bus, queues rows, starts the host and polls the database. The tests expect messages
 * published in Id order with MsgId "cap:" plus the row Id. Each handled row moves to history, and
 * a pass handles at most 100 rows. Nothing is published after the host stops. A failed publish
 * ends the pass and leaves that row and later ones queued.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Moonlit.EntityFrameworkCore.CapMessaging;
using Moonlit.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tortevio.Admin.Tests
{
    public class RecordingTopic : IMessageTopic
    {
        /// <summary>
        /// The relay publishes on a background thread while the test thread reads, so a concurrent
        /// queue is used. It holds only successful publishes.
        /// </summary>
        public readonly ConcurrentQueue<(string Exchange, string Body, MessageOptions Options)> Published = new();
        /// <summary>
        /// Set to a MsgId such as "cap:2" to make that publish throw; setting it back to null lets
        /// later passes succeed.
        /// </summary>
        public string FailOn;
        /// <summary>
        /// Counts throws; the failure test polls it to know a failing pass has happened.
        /// </summary>
        public int Failures;

        public void PublishMessage(string exchangeName, object message, MessageOptions options)
        {
            if (options.MsgId == FailOn)
            {
                Failures++;
                throw new InvalidOperationException("bus down");
            }
            Published.Enqueue((exchangeName, JsonConvert.SerializeObject(message), options));
        }
    }

    /// <summary>
    /// Runs the relay through the program's own host, on a fresh SQLite file, with the bus recorded.
    /// </summary>
    public class RelayTests : IDisposable
    {
        private readonly RecordingTopic _topic = new RecordingTopic();
        private readonly IHost _host;

        public RelayTests()
        {
            // A GUID-named file gives every test an empty database, so row Ids start at 1.
            var database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            // The argument enters configuration like a command-line switch. This ConfigureServices
            // runs after the program's own, so the recording topic is the last IMessageTopic
            // registered and is the one resolved.
            _host = Program.CreateHostBuilder(new[] { "--ConnectionStrings:Admin=Data Source=" + database })
                .ConfigureServices(services => services.AddSingleton<IMessageTopic>(_topic))
                .Build();
            // The tests never go through Main, so the schema is created here.
            Query(db => db.Database.EnsureCreated());
        }

        public void Dispose() => _host.Dispose();

        private T Query<T>(Func<AdminDbContext, T> query)
        {
            // Each call gets a new scope and context, disposed afterwards, so nothing is shared
            // with the relay's contexts or between calls.
            using var scope = _host.Services.CreateScope();
            return query(scope.ServiceProvider.GetRequiredService<AdminDbContext>());
        }

        private void Queue(params string[] payloads) => Query(db =>
        {
            // Ids are left unset for SQLite to assign. On a fresh file, two payloads get Ids 1 and
            // 2, which is why the tests expect "cap:1" and "cap:2".
            db.AddRange(payloads.Select(p => new CapMessage { ExchangeName = "orders", MessagePayload = p, MessageType = "Order" }));
            return db.SaveChanges();
        });

        private long[] Outbox() => Query(db => db.CapMessages.Select(m => m.Id).ToArray());

        private long[] History() => Query(db => db.CapMessageHistories.Select(m => m.Id).ToArray());

        private static void WaitUntil(Func<bool> done)
        {
            // Polls up to 200 times at 50 ms, about ten seconds.
            for (var i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(50);
            }
            // Checks once more, so a timeout fails the test instead of passing silently.
            Assert.True(done());
        }

        [Fact]
        public async Task Host_publishes_queued_messages_in_Id_order_and_moves_them_to_history()
        {
            Queue("{\"id\":1}", "{\"id\":2}");
            await _host.StartAsync();

            WaitUntil(() => Outbox().Length == 0);
            Assert.Equal(new[] { "cap:1", "cap:2" }, _topic.Published.Select(p => p.Options.MsgId));
            Assert.Equal(new[] { "{\"id\":1}", "{\"id\":2}" }, _topic.Published.Select(p => p.Body));
            Assert.All(_topic.Published, p => Assert.Equal(("orders", "Order"), (p.Exchange, p.Options.MessageType)));
            Assert.Equal(new long[] { 1, 2 }, History());
        }

        [Fact]
        public async Task A_pass_handles_at_most_100_messages_oldest_first()
        {
            // 101 rows get Ids 1 to 101; the first pass takes 1 to 100 and leaves 101.
            Queue(Enumerable.Repeat("{}", 101).ToArray());
            await _host.StartAsync();

            // The next pass starts a second after this one ends.
            WaitUntil(() => History().Length == 100);
            Assert.Equal(new long[] { 101 }, Outbox());
            Assert.Equal(100, _topic.Published.Count);
        }

        [Fact]
        public async Task After_the_host_stops_queued_messages_stay_queued_unpublished()
        {
            await _host.StartAsync();
            await _host.StopAsync();
            Queue("{}");

            // 2.5 seconds covers more than one pass interval, so a still-running relay would have
            // had time to pick up the row.
            Thread.Sleep(2500);
            Assert.Empty(_topic.Published);
            Assert.Equal(new long[] { 1 }, Outbox());
            Assert.Empty(History());
        }

        [Fact]
        public async Task A_failed_publish_ends_the_pass_and_the_rest_wait_for_a_later_pass_in_order()
        {
            // Trace: the pass publishes cap:1 and moves row 1 to history, then throws on cap:2.
            // Rows 2 and 3 stay queued.
            _topic.FailOn = "cap:2";
            Queue("{}", "{}", "{}");
            await _host.StartAsync();

            WaitUntil(() => _topic.Failures > 0);
            Assert.Equal(new long[] { 1 }, History());
            Assert.Equal(new long[] { 2, 3 }, Outbox());

            _topic.FailOn = null;
            // A later pass publishes 2 and then 3. Failed attempts are not recorded, so cap:2
            // appears once.
            WaitUntil(() => Outbox().Length == 0);
            Assert.Equal(new[] { "cap:1", "cap:2", "cap:3" }, _topic.Published.Select(p => p.Options.MsgId));
        }
    }
}
