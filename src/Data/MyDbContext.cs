/*
 * EF Core context exposing the EntityAs table and adding a check constraint to it.
 */
using Microsoft.EntityFrameworkCore;

namespace SentryRepro.Data
{
    public class MyDbContext : DbContext
    {
        public MyDbContext(DbContextOptions<MyDbContext> options) : base(options)
        {
        }

        public DbSet<EntityA> EntityAs { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // The constraint expression is the literal false, so PostgreSQL rejects every row
            // inserted or updated in this table.
            modelBuilder.Entity<EntityA>()
                        .HasCheckConstraint("FAILING_CK_CONSTRAINT", "false");
        }
    }
}
