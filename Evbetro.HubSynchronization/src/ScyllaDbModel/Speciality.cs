/*
 * Maps a row with area and speciality columns; it has no Table attribute.
 */
namespace Evbetro.HubSynchronization.ScyllaDbModel
{
    using Cassandra.Mapping.Attributes;

    public class Speciality
    {
        [Column("area")]
        public string Area { get; set; }

        [Column("speciality")]
        public string? Specialities { get; set; }
    }
}
