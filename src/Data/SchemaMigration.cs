using FluentMigrator;
using MelveVo.Plugin.Misc.Mintsoft.Domain;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.Mintsoft.Data;

/// <summary>
/// Creates the order synchronization and log tables
/// </summary>
[NopMigration("2025/10/20 00:00:00", "Misc.Mintsoft base schema", MigrationProcessType.Installation)]
public class SchemaMigration : AutoReversingMigration
{
    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        Create.TableFor<MintsoftOrderSync>();
        Create.TableFor<MintsoftLog>();
        Create.Index().OnTable(nameof(MintsoftOrderSync)).OnColumn(nameof(MintsoftOrderSync.OrderId)).Ascending().WithOptions().Unique();
    }
}
