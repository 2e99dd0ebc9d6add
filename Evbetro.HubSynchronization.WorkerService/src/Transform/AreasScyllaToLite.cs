/*
 * Maps a ScyllaDB area-speciality row onto the LiteDB Area document stored under the same area ID.
 * The stored area is read through SharedLiteDbService. When none exists, a fresh Area is built
 * from the row alone and any change list is ignored; otherwise each change is applied to the
 * stored copy. Speciality name changes add or update one entry in the area's Speciality list,
 * AreaName changes retitle the area, and other names are set by reflection. The result is returned
 * without being saved, and TransformMany is not supported.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System.Reflection;
using ScyllaAreaSpeciality = Evbetro.HubSynchronization.ScyllaDbModel.AreaSpeciality;


namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    public class AreasScyllaToLite : IDataTransformer<ScyllaAreaSpeciality, Area>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public AreasScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        public Area Transform(ScyllaAreaSpeciality source, List<ModifiedChanges>? modifiedChanges)
        {
            try
            {
                if (source == null)
                {
                    // A null row yields null rather than an Area, so callers must check the
                    // result.
                    return null;
                }

                // The lookup key is the string form of AreaID, the same form written into AreaID
                // of new areas below, so a row finds the area an earlier call created.
                var target = _sharedDbService.Execute(db =>
                {
                    IRepository<Area> areaInfoRepository = new AreaLiteDBRepo(db);
                    return areaInfoRepository.GetObject(Convert.ToString(source.AreaID));
                });


                if (target == null)
                {
                    // Defaults cover a missing name: AreaName "North Zone" gives Title "North
                    // Zone" and IconName "NorthZone", while null gives "Unknown Area" and
                    // "UnknownArea".
                    target = new Area
                    {
                        AreaID = Convert.ToString(source.AreaID),
                        Title = source.AreaName ?? "Unknown Area",
                        IconName = source.AreaName?.Replace(" ", "") ?? "UnknownArea",
                        IsDeleted = source.IsDeleted,
                    };
                }
                else if (modifiedChanges != null)
                {
                    // Changes apply in list order, so a later change to the same property
                    // overwrites an earlier one.
                    foreach (ModifiedChanges change in modifiedChanges)
                    {
                        if (change.PropertyName == "SpecialityName")
                        {
                            // The speciality ID comes from the source row, but its name comes from
                            // the change's NewValue.
                            string specialityId = source.SpecialityID.ToString()!;
                            string specialityName = change.NewValue!;

                            // Speciality operations
                            target.Speciality ??= new List<LiteDbModel.Speciality>();

                            var specialityCount = target.Speciality.Select(x => x.SpecialityID == specialityId).Count();
                            if (specialityCount == 0)
                            {
                                var newSpeciality = new LiteDbModel.Speciality
                                {
                                    SpecialityID = specialityId,
                                    Title = specialityName,
                                    IsDeleted = false
                                };
                                target.Speciality.Add(newSpeciality);
                            }
                            else
                            {
                                // Find returns null when no entry has this ID. A new Speciality
                                // then receives the title and the ID and is appended, while an
                                // existing entry is renamed and undeleted in place.
                                bool isSpecialityMissing = !target.Speciality.Exists(s => s.SpecialityID == specialityId);
                                var specialityInfo = target.Speciality.Find(s => s.SpecialityID == specialityId) ?? new LiteDbModel.Speciality();
                                specialityInfo.Title = specialityName;
                                specialityInfo.IsDeleted = false;

                                if (isSpecialityMissing)
                                {
                                    specialityInfo.SpecialityID = specialityId;
                                    target.Speciality.Add(specialityInfo);
                                }
                            }
                        }

                        else if (change.PropertyName == "AreaName")
                        {
                            target.Title = change.NewValue!;
                        }
                        else
                        {
                            // Names that match no public Area property leave the target untouched;
                            // matching properties receive NewValue as a string.
                            var property = typeof(Area).GetProperty(change.PropertyName);
                            property?.SetValue(target, change.NewValue);
                        }
                    }
                }
                return target;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public IEnumerable<Area> TransformMany(IEnumerable<ScyllaAreaSpeciality> sources)
        {
            // Batch mapping always throws, so rows must be transformed one at a time.
            throw new NotSupportedException();
        }
    }
}
