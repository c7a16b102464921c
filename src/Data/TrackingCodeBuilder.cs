/*
 * Sets column types and nullability for the tracking-code table when it is created from the
 * TrackingCode entity.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data;
using Nop.Data.Mapping.Builders;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Data
{
    public class TrackingCodeBuilder : NopEntityBuilder<Domain.TrackingCode>
    {
        public override void MapEntity(CreateTableExpressionBuilder table)
        {
            // Only these five string columns are configured here: Name is required, the other four
            // may be null, and Action is shorter at 50 characters.
            table
                .WithColumn(nameof(Domain.TrackingCode.Name)).AsString(100).NotNullable()
                .WithColumn(nameof(Domain.TrackingCode.MerchantId)).AsString(100).Nullable()
                .WithColumn(nameof(Domain.TrackingCode.IncludeInPages)).AsString(100).Nullable()
                .WithColumn(nameof(Domain.TrackingCode.Controller)).AsString(100).Nullable()
                .WithColumn(nameof(Domain.TrackingCode.Action)).AsString(50).Nullable();
        }
    }
}
