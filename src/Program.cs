/*
 * Builds a DI container with a PostgreSQL-backed context and console plus Sentry logging, then
 * applies migrations. It then logs messages inside nested DI scopes and pushed Sentry scopes. The
 * second action inserts a row that the check constraint rejects, so the save failure is logged and
 * captured. Errors in each step are printed and sent to Sentry instead of being rethrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Sentry;
using Sentry.Extensions.Logging;
using SentryRepro.Data;

namespace SentryRepro
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            Console.WriteLine("Hello World!");
            // The connection string comes from the DB_CONNECTION environment variable.
            var connectionString = Environment.GetEnvironmentVariable("DB_CONNECTION");

            // The context is registered as scoped, so each CreateScope gets its own context, which
            // is disposed with that scope.
            var provider = new ServiceCollection()
                .AddDbContext<MyDbContext>(
                    o => o.UseNpgsql(connectionString, b => b.SetPostgresVersion(9, 6)),
                    ServiceLifetime.Scoped)
                .AddLogging(b =>
                {
                    b.AddConsole();
                    b.AddSentry(o =>
                    {
                        // The logging provider initializes the Sentry SDK itself, so the later
                        // SentrySdk.PushScope and CaptureException calls use that SDK.
                        o.InitializeSdk = true;

                        // Record log messages as breadcrumbs
                        o.MinimumBreadcrumbLevel = LogLevel.Information;

                        // By default uses SENTRY_RELEASE environment variable or assembly version information
                        // e.g. 0.1.2.123123
                        o.Release = "Unknown";

                        // At most 100 events wait in the send queue.
                        o.MaxQueueItems = 100;

                        // Matches EF Core's SaveChangesFailed event, checked by both id and name,
                        // and every entry in the database command category. The failing
                        // SaveChangesAsync in DoAction logs an event that meets the first
                        // condition.
                        o.AddLogEntryFilter((category, level, eventId, exception) =>
                            (eventId.Id == CoreEventId.SaveChangesFailed.Id && eventId.Name == "Microsoft.EntityFrameworkCore.Update.SaveChangesFailed") ||
                            (category == "Microsoft.EntityFrameworkCore.Database.Command")
                        );

                    });
                })
                .BuildServiceProvider();


            try
            {


                // The scope and outerScope DI scopes both come from the root provider; outerScope
                // is used only to resolve a logger.
                using (SentrySdk.PushScope())
                using (var scope = provider.CreateScope())
                using (var outerScope = provider.CreateScope())
                {
                    outerScope.ServiceProvider.GetRequiredService<ILogger<Program>>().LogInformation("Outer outer scope message.");

                    // Migrations run first, so the table and its constraint exist before DoAction
                    // touches them.
                    await RunAsync(scope.ServiceProvider);

                    using (SentrySdk.PushScope())
                    using (var innerScope = scope.ServiceProvider.CreateScope())
                    {
                        innerScope.ServiceProvider.GetRequiredService<ILogger<Program>>().LogInformation("Outer scope message.");

                        // Each action gets its own Sentry scope, so breadcrumbs added inside it
                        // are dropped when the scope is disposed.
                        using (SentrySdk.PushScope())
                        {
                            await DoAction("Scope A log message.", false, innerScope.ServiceProvider);
                        }

                        using (SentrySdk.PushScope())
                        {
                            // Passing true makes this action attempt the insert that the check
                            // constraint rejects.
                            await DoAction("Scope B log message.", true, innerScope.ServiceProvider);
                        }
                    }
                }

                // Blocks until a line is read, before the provider is disposed.
                Console.ReadLine();
            }
            finally
            {
                if (provider != null)
                {
                    // Disposing the provider also disposes the singletons it created, including
                    // the logging providers.
                    await provider.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Applies pending migrations using a context from its own scope. Any exception is printed
        /// and captured, not rethrown, so Main continues to the actions.
        /// </summary>
        public static async Task RunAsync(IServiceProvider rootContainer)
        {
            using var scope = rootContainer.CreateScope();
            try
            {
                var db = scope.ServiceProvider.GetRequiredService<MyDbContext>();
                await db.Database.MigrateAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception Stacktrace:");
                Console.WriteLine(ex.StackTrace);

                SentrySdk.CaptureException(ex);
            }
        }

        /// <summary>
        /// The message is logged at Information level, which meets MinimumBreadcrumbLevel, so it
        /// becomes a Sentry breadcrumb. When shouldFail is false, only the context is resolved and
        /// nothing is written.
        /// </summary>
        public static async Task DoAction(string logMessage, bool shouldFail, IServiceProvider serviceProvider)
        {
            using var scope = serviceProvider.CreateScope();
            try
            {
                var logger = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();
                logger.LogInformation(logMessage);

                var db = scope.ServiceProvider.GetRequiredService<MyDbContext>();

                if (shouldFail)
                {
                    var entity = new EntityA();
                    db.EntityAs.Add(entity);
                    // Id is still 0, so EF leaves it for the database to generate, and PropertyA
                    // stays null. The insert breaks the false constraint, the save throws, and the
                    // catch prints and captures the exception.
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception Stacktrace:");
                Console.WriteLine(ex.StackTrace);
                SentrySdk.CaptureException(ex);
            }
        }
    }
}
