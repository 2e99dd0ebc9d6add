/*
 * Describes one schema version as a list of operations executed in order. Which fields an
 * operation needs depends on its type; for example, NewColumnName applies only to renames and
 * DefaultValue only to added columns.
 */
using System;
using System.Collections.Generic;

namespace Evbetro.Hub.Utility
{
    public class MigrationConfig
    {
        public int Version { get; set; }
        public List<MigrationOperation> Operations { get; set; } = new();
    }

    public class MigrationOperation
    {
        public MigrationOperationType OperationType { get; set; }
        public string? CollectionName { get; set; }
        public string? ColumnName { get; set; }
        public string? NewColumnName { get; set; }
        public object? DefaultValue { get; set; }
        public string? DataType { get; set; } // e.g., "string", "int", "bool", "datetime"
    }

}
