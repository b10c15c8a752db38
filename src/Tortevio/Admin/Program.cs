/*
 * Builds and runs the host that relays queued outbox rows from a SQLite database to the message
 * bus. Main builds the host, creates the database schema inside a scope, and then runs the host.
 * CreateHostBuilder registers the context, the open generic sender types, the console bus as a
 * singleton, and the daemon parts. The tests call CreateHostBuilder directly and swap in their own
 * bus, so anything added here also reaches them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Moonlit;
using Moonlit.Messaging;
using Sysato.AspNetCore;
using Sysato.Daemon;
using System;
using Tortevio.Admin.BackgroundServices.CapMessageSender;

namespace Tortevio.Admin
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();
            // AddDbContext registers the context as scoped, so it is resolved from a scope.
            // EnsureCreated runs before Run so the tables exist before any hosted service starts.
            using (var scope = host.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<AdminDbContext>().Database.EnsureCreated();
            }
            host.Run();
        }

        /// <summary>
        /// Wires the outbox relay; settings come from the appsettings.json beside the program, so it
        /// starts from any folder.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices((context, services) =>
                {
                    // "Admin" is read from configuration, so it can be overridden with a
                    // command-line argument such as --ConnectionStrings:Admin=..., as the tests
                    // do.
                    services.AddDbContext<AdminDbContext>(options => options.UseSqlite(context.Configuration.GetConnectionString("Admin")));
                    services.AddTransient(typeof(CapMessageSender<>));
                    services.AddTransient(typeof(CapMessageSender<>.CapMessageDatabaseGuardWorker<>));
                    // A later singleton registration of IMessageTopic takes precedence when a
                    // single instance is resolved, which is how the tests replace this bus.
                    services.AddSingleton<IMessageTopic, ConsoleMessageTopic>();
                    new SysatoBuilder(services).AddDaemon(daemon =>
                    {
                        // Scans this program's own assembly.
                        daemon.AddBackgroundDaemons(typeof(Program).Assembly);
                        daemon.Services.AddCapDaemon<AdminDbContext>();
                    });
                });
        }
    }
}
