/*
 * Migration that creates the EntityAs table, with an identity key and a check constraint, and
 * drops it again on rollback. The DbContext attribute ties it to MyDbContext, and the Migration id
 * is recorded in the migrations history table once it is applied. BuildTargetModel records the
 * model as it stands after this migration and is identical to the model in
 * MyDbContextModelSnapshot.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using SentryRepro.Data;

namespace SentryRepro.Migrations
{
    [DbContext(typeof(MyDbContext))]
    [Migration("20200626235141_Initial_Migration")]
    public class Initial_Migration : Migration
    {
        /// <summary>
        /// Runs when MigrateAsync finds this migration not yet applied. IdentityByDefaultColumn
        /// makes Id a bigint identity generated by default, so the database supplies a value unless
        /// one is given explicitly.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "EntityAs",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PropertyA = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // A single-column primary key on Id.
                    table.PrimaryKey("PK_EntityAs", x => x.Id);
                    // Once this runs, every insert into EntityAs fails, because a constraint of
                    // false can never hold.
                    table.CheckConstraint("FAILING_CK_CONSTRAINT", "false");
                });
        }

        /// <summary>
        /// Reverses Up. Dropping the table also removes its rows, its key and its check constraint.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "EntityAs");
        }

        /// <summary>
        /// Describes the model after this migration; EF uses it to diff against the model of the
        /// next migration.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // 63 is PostgreSQL's limit on identifier length, so generated names longer than that
            // are shortened.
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

                    // Recording the constraint here keeps this model equal to what OnModelCreating
                    // builds.
                    b.HasCheckConstraint("FAILING_CK_CONSTRAINT", "false");
                });
        }
    }
}
