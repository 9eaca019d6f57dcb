/*
 * Builds the context for EF Core design-time tools, such as migration generation, using a fixed
 * local PostgreSQL connection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace SentryRepro.Data
{
    public class MyDbContextFactory : IDesignTimeDbContextFactory<MyDbContext>
    {
        public MyDbContext CreateDbContext(string[] args)
        {
            var builder = new DbContextOptionsBuilder<MyDbContext>();

            // Targeting PostgreSQL 9.6 matches the runtime registration in Program, so design-time
            // and runtime SQL use the same server version.
            builder.UseNpgsql("Host=localhost;Database=app;Username=postgres",
                o => o.SetPostgresVersion(9, 6));

            return new MyDbContext(builder.Options);
        }
    }
}
