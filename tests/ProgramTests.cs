using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Sentry;
using SentryRepro.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SentryRepro.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Host and port must match the stub's listener prefix below; project 1 makes the SDK post
        /// to /api/1/envelope/.
        /// </summary>
        private const string Dsn = "http://key@127.0.0.1:8765/1";

        [Fact]
        public async Task MainMigratesAndCapturesTheRefusedInsertOfActionB()
        {
            const string connectionString = "Host=localhost;Database=repro_test;Username=postgres";
            using (var db = Database.Context(connectionString))
            {
                // Dropping the database first makes Main migrate from nothing, so the counts below
                // come from this run only.
                db.Database.EnsureDeleted();
            }

            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8765/");
            listener.Start();
            var events = new StringWriter();
            _ = Task.Run(() => SentryStub.Program.Serve(listener, events));

            var output = await RunMain(connectionString);
            // Sentry 6 sends what it still holds when the process exits; the test process goes on, so it flushes.
            await SentrySdk.FlushAsync(TimeSpan.FromSeconds(10));

            // Exactly one failure is expected, the insert refused by FAILING_CK_CONSTRAINT.
            Assert.Single(Regex.Matches(output, "Exception Stacktrace:"));
            Assert.Contains("FAILING_CK_CONSTRAINT", events.ToString());
            // The log entry filter drops only EF Core's own save and command entries; the program's logs stay breadcrumbs.
            Assert.Contains("Scope B log message.", events.ToString());
            using (var db = Database.Context(connectionString))
            {
                Assert.Equal(1L, Database.Scalar(db, Database.ConstraintCount));
                // The refused insert must leave no row behind.
                Assert.Equal(0L, Database.Scalar(db, "SELECT count(*) FROM \"EntityAs\""));
            }
        }

        [Fact]
        public async Task MainPrintsATraceForEachStepWhenDbConnectionIsUnset()
        {
            // Null removes DB_CONNECTION from the environment rather than setting it empty.
            var output = await RunMain(null);

            Assert.Equal(3, Regex.Matches(output, "Exception Stacktrace:").Count);
        }

        private static async Task<string> RunMain(string connectionString)
        {
            // Environment variables and Console are process-wide, which is why the assembly
            // disables test parallelization.
            Environment.SetEnvironmentVariable("DB_CONNECTION", connectionString);
            Environment.SetEnvironmentVariable("SENTRY_DSN", Dsn);
            var output = new StringWriter();
            Console.SetOut(output);
            // Any read by Main gets end of input at once instead of waiting.
            Console.SetIn(new StringReader(""));
            await Program.Main(new string[0]);
            return output.ToString();
        }
    }

    internal static class Database
    {
        public static MyDbContext Context(string connectionString)
        {
            return new MyDbContext(new DbContextOptionsBuilder<MyDbContext>().UseNpgsql(connectionString).Options);
        }

        // FAILING_CK_CONSTRAINT on table "EntityAs": 1 while the table stands, 0 once it is dropped.
        public const string ConstraintCount = "SELECT count(*) FROM pg_constraint "
            + "WHERE conname = 'FAILING_CK_CONSTRAINT' AND conrelid = to_regclass('\"EntityAs\"')";

        // EF Core 3.1's LINQ queries don't start on .NET 10, so the tests read the database in SQL.
        public static long Scalar(MyDbContext db, string sql)
        {
            db.Database.OpenConnection();
            using var command = db.Database.GetDbConnection().CreateCommand();
            command.CommandText = sql;
            // count(*) is bigint in PostgreSQL, so the result unboxes as long; a query returning
            // another type throws here.
            return (long)command.ExecuteScalar();
        }
    }
}
