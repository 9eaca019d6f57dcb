/*
 * Snapshot of the current model that EF tools compare with MyDbContext's model when a new
 * migration is added. Its contents equal Initial_Migration's target model, so adding a migration
 * now would produce an empty one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using SentryRepro.Data;

namespace SentryRepro.Migrations
{
    /// <summary>
    /// Binds this snapshot to MyDbContext, so tools select it for that context.
    /// </summary>
    [DbContext(typeof(MyDbContext))]
    class MyDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
                    modelBuilder.HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                        .HasAnnotation("ProductVersion", "3.1.5")
                        .HasAnnotation("Relational:MaxIdentifierLength", 63);

                    modelBuilder.Entity("SentryRepro.Data.EntityA", b =>
                        {
                            b.Property<long>("Id")
                                .ValueGeneratedOnAdd()
                                .HasColumnType("bigint")
                                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

                            b.Property<string>("PropertyA")
                                .HasColumnType("text");

                            b.HasKey("Id");

                            b.ToTable("EntityAs");

                            // If the constraint were removed from OnModelCreating, the diff
                            // against this entry would yield a migration that drops it.
                            b.HasCheckConstraint("FAILING_CK_CONSTRAINT", "false");
                        });
        }
    }
}
