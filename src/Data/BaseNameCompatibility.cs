/*
 * Maps the TrackingCode entity to a fixed database table name, leaving every column named after
 * its property.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Data
{
    public class BaseNameCompatibility : INameCompatibility
    {
        /// <summary>
        /// A new dictionary is built on each read, so changes to the returned instance are not
        /// kept.
        /// </summary>
        public Dictionary<Type, string> TableNames => new()
        {
            {typeof(Domain.TrackingCode), "ZENDATRA_TrackingCode"}
        };

        public Dictionary<(Type, string), string> ColumnName => new();
    }
}
