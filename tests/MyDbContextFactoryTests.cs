/*
 * Applies every migration through the context that MyDbContextFactory creates, checks the
 * constraint and the migration history, then rolls all migrations back and checks that both are
 * gone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SentryRepro.Data;
using Xunit;

namespace SentryRepro.Tests
{
    public class MyDbContextFactoryTests
    {
        [Fact]
        public void FactoryContextMigratesAppUpAndBackDown()
        {
            using var db = new MyDbContextFactory().CreateDbContext(new string[0]);
            var migrator = db.GetService<IMigrator>();

            migrator.Migrate();
            Assert.Equal(1L, Database.Scalar(db, Database.ConstraintCount));
            Assert.Equal(new[] { "20200626235141_Initial_Migration" }, db.Database.GetAppliedMigrations());

            // EF Core takes the target "0" as the state before the first migration, so this
            // reverts every applied migration.
            migrator.Migrate("0");
            Assert.Equal(0L, Database.Scalar(db, Database.ConstraintCount));
            Assert.Empty(db.Database.GetAppliedMigrations());
        }
    }
}
