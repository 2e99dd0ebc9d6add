/*
 * Gathers what a module detail view needs: the module, its practicals, and the speciality and area
 * it belongs to. The id-taking constructor lowercases the id and runs GetModule, GetSpeciality and
 * GetArea in that order. The order matters because GetArea reads the Speciality that GetSpeciality
 * sets. Each step swallows its own exceptions, so a failed lookup leaves its properties unset
 * instead of stopping construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;



namespace Evbetro.Hub.ViewModels
{
    public class ModulesDetailViewModel
    {
        private bool _isPracticalVisible;
        public string ModuleID { get; set; }
        public Module Module { get; set; }
        public Area Area { get; set; }
        public Speciality Speciality { get; set; }
        public ObservableCollection<Practical> Practicals { get; set; }

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value does not change.
        /// </summary>
        public bool IsPracticalVisible
        {
            get => _isPracticalVisible;
            set
            {
                _isPracticalVisible = value;
                OnPropertyChanged(nameof(IsPracticalVisible));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Loads nothing and leaves every property null.
        /// </summary>
        public ModulesDetailViewModel()
        {
        }
        public ModulesDetailViewModel(string moduleID)
        {
            try
            {
                // A null id throws here, and the catch swallows it, so no lookup runs and every
                // property stays null.
                ModuleID = moduleID.ToLower();
                GetModule();
                GetSpeciality();
                GetArea();
            }
            catch (Exception)
            {
            }
            
        }

        /// <summary>
        /// Get Module from Database
        /// </summary>
        public void GetModule()
        {
            try
            {
                var moduleRepository = App.ServiceProvider.GetService<ModuleRepository>();
                // Looks in the module collection first. If nothing is found, it scans the modules
                // embedded in each speciality.
                Module = moduleRepository.GetModuleByID(ModuleID);
                
                if (Module == null)
                {
                    // Module not found in module collection, trying speciality collection fallback
                    Module = GetModuleFromSpecialityCollection(ModuleID);
                }

                if (Module != null)
                {
                    // Process the module
                    Module.ImageBitmap = ImagePathHelper.CreateModuleBitmap(Module.ModuleID);
                    Module.ImageURL = ImagePathHelper.GetModuleImagePath(Module.ModuleID);
                    
                    // A module with null Practicals gets an empty collection, and the practical
                    // section is shown only when at least one practical exists.
                    Practicals = new ObservableCollection<Practical>(Module.Practicals ?? new List<Practical>());
                    IsPracticalVisible = Practicals != null && Practicals.Count > 0;
                }
                else
                {
                    // No module found, set empty defaults
                    Practicals = new ObservableCollection<Practical>();
                    IsPracticalVisible = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fallback method to find module in speciality collection
        /// </summary>
        private Module? GetModuleFromSpecialityCollection(string moduleId)
        {
            try
            {
                var specialityRepository = App.ServiceProvider.GetService<SpecialityRepository>();
                var allSpecialities = specialityRepository.GetAllSpecialities();
                // Check all specialities
                
                foreach (var speciality in allSpecialities)
                {
                    if (speciality.Module != null)
                    {
                        // The first speciality, in repository order, whose modules contain an
                        // exact, case-sensitive ModuleID match wins. Specialities with a null
                        // module list are skipped.
                        var module = speciality.Module.FirstOrDefault(m => m.ModuleID == moduleId);
                        
                        if (module != null)
                        {
                            // Process the module
                            try
                            {
                                // Image failures are ignored, and a null bitmap leaves both image
                                // fields untouched. The module is still returned either way.
                                var bitmap = ImagePathHelper.CreateModuleBitmap(module.ModuleID);
                                if (bitmap != null)
                                {
                                    module.ImageBitmap = bitmap;
                                    module.ImageURL = ImagePathHelper.GetModuleImagePath(module.ModuleID);
                                }
                            }
                            catch (Exception)
                            {
                                // Failed to load module image
                            }
                            
                            return module;
                        }
                    }
                }
                
                return null; // Module not found in any speciality
            }
            catch (Exception)
            {
                // Error in speciality collection fallback
                return null;
            }
        }

        /// <summary>
        /// Gets Speciality from Speciality Collection Form Database.
        /// </summary>
        public void GetSpeciality()
        {
            try
            {
                var specialityRepository = App.ServiceProvider.GetService<SpecialityRepository>();
                // If this throws, Speciality stays null, and GetArea then fails as well.
                Speciality = specialityRepository.GetSpecialityByModule (ModuleID);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Gets Area from Area Collection Form Database.
        /// </summary>
        public void GetArea()
        {
            try
            {
                var areaRepository = App.ServiceProvider.GetService<AreaRepository>();
                // Needs GetSpeciality to have run first. A null Speciality throws here, and the
                // catch leaves Area unchanged.
                Area = areaRepository.GetAreaBySpeciality(Speciality.SpecialityID);
            }
            catch (Exception)
            {
            }
        }

    }

}
