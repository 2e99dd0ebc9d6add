/*
 * Passes requests through to PackageRepository. It filters the full package list down to active
 * packages and looks up a single package by ID.
 */
using System.Collections.Generic;
using System.Linq;
using Evbetro.Hub.Repository;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Services
{
    public class PackageService
    {
        private readonly PackageRepository _packageRepository;

        public PackageService(PackageRepository packageRepository)
        {
            _packageRepository = packageRepository;
        }

        public List<Package> GetPackages()
        {
            // Inactive packages are dropped from the list, but GetPackage returns them by ID
            // without checking IsActive.
            return _packageRepository.GetAllPackages().Where(p => p.IsActive).ToList();
        }

        public Package? GetPackage(string packageId)
        {
            return _packageRepository.GetPackageById(packageId);
        }
    }
}
