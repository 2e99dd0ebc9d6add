/*
 * Declares an empty class that has no members, state or behaviour.
 */
using Cassandra;

namespace Evbetro.HubSynchronization
{
    public class SynchronizeData
    {
    }

}
