/*
 * Installation migration that drops any existing tracking-code table and recreates it from the
 * entity mapping; rolling back only drops it.
 */
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using FluentMigrator;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Data
{
    [NopMigration("2020/06/18 09:27:23:6455432", "MelveVo.TrackingCodeManager base schema", MigrationProcessType.Installation)]
    public class SchemaMigration : Migration
    {
        public override void Up()
        {
            DropTables();

            Create.TableFor<Domain.TrackingCode>();
        }

        public override void Down()
        {
            DropTables();
        }

        private void DropTables()
        {
            // The table counts as present only if its Id column exists; this name must match the
            // one in BaseNameCompatibility.
            if (Schema.Table("ZENDATRA_TrackingCode").Column("Id").Exists())
            {
                Delete.Table("ZENDATRA_TrackingCode");
            }
        }
    }
}
