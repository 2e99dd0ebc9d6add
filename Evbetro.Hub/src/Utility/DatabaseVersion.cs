/*
 * The version record: Id 1 identifies it, and Version selects which migrations run.
 */
using System;

namespace Evbetro.Hub.Utility
{
    public class DatabaseVersion
    {
        public int Id { get; set; }
        public int Version { get; set; }
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }
}
