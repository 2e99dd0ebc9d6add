/*
 * Declares a conversion from source to destination objects, either one item together with its
 * ModifiedChanges list, or a whole sequence without them.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using System.Collections.Generic;

namespace Evbetro.HubSynchronization.WorkerService.Repositories
{
    public interface IDataTransformer<TSource,TDestination>
    {
        TDestination Transform(TSource source, List<ModifiedChanges> modifiedChanges);
        IEnumerable<TDestination> TransformMany(IEnumerable<TSource> sources);
    }
}
