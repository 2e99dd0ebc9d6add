/*
 * Runs a five-step setup wizard. On the first step the user signs in against ScyllaDB, and a
 * successful sign-in triggers a full sync into the local LiteDB store. The user then picks a
 * module folder and a network adapter, whose MAC address becomes the machine ID. The last step
 * runs a save sequence. Step visibility, button state and progress all derive from CurrentStep,
 * and the Next command is enabled only when the current step's own condition holds. The finish
 * sequence saves local configuration, registers modules already in the folder, adds a new machine
 * to the client locally and on the server, writes a completion flag file and marks setup done.
 * Fields such as _currentClient are loaded at sign-in and read by the finish sequence, so
 * finishing depends on an earlier successful sign-in in the same instance.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Views;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.ScyllaDbModel;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
using ConfigurationSettings = Evbetro.HubSynchronization.LiteDbModel.ConfigurationSettings;
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.IO;
using System.Collections.Generic;
using Cassandra;
using Cassandra.Data.Linq;

namespace Evbetro.Hub.ViewModels
{
    /// <summary>
    /// A ReactiveObject, so each setter raises change notifications through RaiseAndSetIfChanged.
    /// The derived read-only properties have no backing fields. They are refreshed only because the
    /// setters of CurrentStep, IsSetupComplete and CurrentSyncStep raise their names explicitly.
    /// </summary>
    public class OnboardWizardViewModel : ReactiveObject
    {
        //Step 2: Module installation path

        private string _modulePath;
        private readonly SyncOrchestratorService _syncOrchestratorService;
        /// <summary>
        /// Wraps access to the local LiteDB database. Here it writes the updated Client document
        /// and counts Package documents, each inside an Execute callback.
        /// </summary>
        private readonly SharedLiteDbService _sharedLiteDbService;
        private readonly ClientRepository _clientRepository;
        private readonly LoggingService _loggingService;
        /// <summary>
        /// The client record chosen after sign-in, and null until LoadClientDataAsync assigns it.
        /// The machine-limit check, the local save and every ScyllaDB helper read it, and
        /// SaveMachineDataAsync appends the new machine to its Machines list.
        /// </summary>
        private Client _currentClient;
        private NetworkInterfaceInfo _selectedInterface;
        /// <summary>
        /// Bound to the folder field. Any change re-evaluates the step 2 condition of canProceed.
        /// Once the value names an existing directory, it also feeds the throttled auto-detection
        /// pipeline set up in the constructor.
        /// </summary>
        public string ModulePath
        {
            get => _modulePath;
            set
            {
                this.RaiseAndSetIfChanged(ref _modulePath, value);
            }
        }
        /// <summary>
        /// Set by the IsSelected subscription created in LoadNetworkInterfaces. Its MacAddress
        /// (upper-case hex, no separators) is the machine ID that is compared against the client's
        /// list and written to both databases.
        /// </summary>
        public NetworkInterfaceInfo SelectedInterface
        {
            get => _selectedInterface;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedInterface, value);
            }
        }
        /// <summary>
        /// Bound to the Finish action on step 4. It has no can-execute condition, so every check
        /// happens inside SaveAndCloseAsync.
        /// </summary>
        public ReactiveCommand<Unit, Unit> FinishCommand { get; }

        //Step 1: User validation

        private readonly ConfigurationSettingsRepository _configRepo;
        private string _userId;
        private string _password;
        private bool _isAuthenticated;
        private string _validationMessage;
        private bool _isSetupComplete;
        private double _syncProgressPercentage;
        private bool _isLoginSyncInProgress;
        private IBrush _validationMessageBrush = Brushes.Red;
        private int _detectedModulesCount;
        private bool _hasDetectedModules;
        private bool _isModuleDetectionInProgress;

        public string UserId
        {
            get => _userId;
            set
            {
                this.RaiseAndSetIfChanged(ref _userId, value);
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                this.RaiseAndSetIfChanged(ref _password, value);
            }
        }

        /// <summary>
        /// The constructor sets this false, and only SyncAllDataAsync sets it true, after the sync
        /// succeeds and a client is loaded. On step 1 it is the whole condition for enabling Next.
        /// </summary>
        public bool IsAuthenticated
        {
            get => _isAuthenticated;
            set
            {
                this.RaiseAndSetIfChanged(ref _isAuthenticated, value);
            }
        }

        /// <summary>
        /// One message line shared by every step: sign-in, manual detection and the finish sequence
        /// all overwrite it. ValidationMessageBrush supplies the colour: red for errors, blue for
        /// work in progress, green for success, orange for warnings.
        /// </summary>
        public string ValidationMessage
        {
            get => _validationMessage;
            set
            {
                this.RaiseAndSetIfChanged(ref _validationMessage, value);
            }
        }

        public IBrush ValidationMessageBrush
        {
            get => _validationMessageBrush;
            set
            {
                this.RaiseAndSetIfChanged(ref _validationMessageBrush, value);
            }
        }

        /// <summary>
        /// Runs ValidateUser. It is disabled while IsLoginSyncInProgress is true, so a second
        /// sign-in cannot start during the post-login sync.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ValidateUserCommand { get; }

        //Comman variables

        private int _currentStep = 1;
        /// <summary>
        /// Nothing in this class assigns it after initialization. StepProgress divides CurrentStep
        /// by it, so step 3 gives 3 / 5 = 0.6.
        /// </summary>
        private int _totalSteps = 5;
        private string _currentSyncStep = "";
        private string _moduleDetectionStatus = "";

        /// <summary>
        /// Every derived property listed in the setter must be refreshed here, or the view keeps
        /// stale visibility, button and progress values. Besides Next and Previous,
        /// SaveAndCloseAsync sets this directly: to 5 when it starts and back to 4 on any failure.
        /// </summary>
        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentStep, value);
                this.RaisePropertyChanged(nameof(IsStep1Visible));
                this.RaisePropertyChanged(nameof(IsStep2Visible));
                this.RaisePropertyChanged(nameof(IsStep3Visible));
                this.RaisePropertyChanged(nameof(IsStep4Visible));
                this.RaisePropertyChanged(nameof(IsStep5Visible));
                this.RaisePropertyChanged(nameof(ShowPreviousButton));
                this.RaisePropertyChanged(nameof(ShowNextButton));
                this.RaisePropertyChanged(nameof(ShowFinishButton));
                this.RaisePropertyChanged(nameof(ShowCloseButton));
                this.RaisePropertyChanged(nameof(StepProgress));
            }
        }

        public int TotalSteps => _totalSteps;

        /// <summary>
        /// Set true only at the very end of SaveAndCloseAsync. It reveals the Close button on step
        /// 5 and switches the title and message below to their finished text.
        /// </summary>
        public bool IsSetupComplete
        {
            get => _isSetupComplete;
            set
            {
                this.RaiseAndSetIfChanged(ref _isSetupComplete, value);
                this.RaisePropertyChanged(nameof(ShowCloseButton));
                this.RaisePropertyChanged(nameof(SetupProgressTitle));
                this.RaisePropertyChanged(nameof(SetupProgressMessage));
            }
        }

        public string SetupProgressTitle => IsSetupComplete ? "Setup Complete!" : "Completing Setup...";

        /// <summary>
        /// Nothing in SaveAndCloseAsync changes _currentSyncStep. So during the finish sequence
        /// this shows whatever step name the login sync last reported, and falls back to the
        /// generic wait text only if that is empty.
        /// </summary>
        public string SetupProgressMessage => IsSetupComplete switch
        {
            false when string.IsNullOrEmpty(_currentSyncStep) => "Please wait while we configure your system...",
            false => _currentSyncStep,
            _ => "Your Evbetro Hub is ready to use."
        };

        /// <summary>
        /// Updated from the sync progress callback on the UI thread, and reset to 0 at the start of
        /// each sync.
        /// </summary>
        public double SyncProgressPercentage
        {
            get => _syncProgressPercentage;
            set
            {
                this.RaiseAndSetIfChanged(ref _syncProgressPercentage, value);
            }
        }

        /// <summary>
        /// SetupProgressMessage depends on this value, so the setter raises that name too.
        /// </summary>
        public string CurrentSyncStep
        {
            get => _currentSyncStep;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentSyncStep, value);
                this.RaisePropertyChanged(nameof(SetupProgressMessage));
            }
        }

        /// <summary>
        /// True for the whole post-login sync. SyncAllDataAsync clears it on success, on failure
        /// and on exception. Through canValidateUser it disables ValidateUserCommand meanwhile.
        /// </summary>
        public bool IsLoginSyncInProgress
        {
            get => _isLoginSyncInProgress;
            set
            {
                this.RaiseAndSetIfChanged(ref _isLoginSyncInProgress, value);
            }
        }

        // Visibility properties for steps
        public bool IsStep1Visible => CurrentStep == 1;
        public bool IsStep2Visible => CurrentStep == 2;
        public bool IsStep3Visible => CurrentStep == 3;
        public bool IsStep4Visible => CurrentStep == 4;
        public bool IsStep5Visible => CurrentStep == 5;

        // Button visibility properties
        public bool ShowPreviousButton => CurrentStep > 1 && CurrentStep != 5;
        /// <summary>
        /// Step 5 fails the first test because it equals TotalSteps, so Next appears only on steps
        /// 1 to 3.
        /// </summary>
        public bool ShowNextButton => CurrentStep < TotalSteps && CurrentStep != 4; // Hidden on the finish step
        public bool ShowFinishButton => CurrentStep == 4;
        /// <summary>
        /// While the finish sequence runs on step 5, none of Previous, Next, Finish or Close is
        /// visible.
        /// </summary>
        public bool ShowCloseButton => CurrentStep == 5 && IsSetupComplete; // Only show when setup is complete
        // Progress properties
        public double StepProgress => (double)CurrentStep / TotalSteps;

        /// <summary>
        /// NextCommand and PreviousCommand carry can-execute observables built in the constructor.
        /// CloseCommand and BrowseCommand are always enabled.
        /// </summary>
        public ReactiveCommand<Unit, Unit> NextCommand { get; }
        public ReactiveCommand<Unit, Unit> PreviousCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        public ReactiveCommand<Unit, Unit> BrowseCommand { get; }
        /// <summary>
        /// All three detection paths set this: the automatic scan, the manual command and the
        /// finish sequence. Each of them keeps HasDetectedModules equal to count &gt; 0.
        /// </summary>
        public int DetectedModulesCount
        {
            get => _detectedModulesCount;
            set
            {
                this.RaiseAndSetIfChanged(ref _detectedModulesCount, value);
            }
        }

        /// <summary>
        /// Separate from ValidationMessage. The automatic scan writes only this property, while the
        /// manual command and the finish sequence write both.
        /// </summary>
        public string ModuleDetectionStatus
        {
            get => _moduleDetectionStatus;
            set
            {
                this.RaiseAndSetIfChanged(ref _moduleDetectionStatus, value);
            }
        }

        public bool HasDetectedModules
        {
            get => _hasDetectedModules;
            set
            {
                this.RaiseAndSetIfChanged(ref _hasDetectedModules, value);
            }
        }

        /// <summary>
        /// True while a detection path runs. Each path clears it in a finally block.
        /// </summary>
        public bool IsModuleDetectionInProgress
        {
            get => _isModuleDetectionInProgress;
            set
            {
                this.RaiseAndSetIfChanged(ref _isModuleDetectionInProgress, value);
            }
        }

        /// <summary>
        /// Runs DetectModulesManually with no can-execute condition; that method rejects a missing
        /// or nonexistent path itself.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DetectModulesCommand { get; }


        /// <summary>
        /// Getter-only, so the view binds one instance. LoadNetworkInterfaces clears it and refills
        /// it from the constructor.
        /// </summary>
        public ObservableCollection<NetworkInterfaceInfo> NetworkInterfaces { get; } = new();

        /// <summary>
        /// The configuration repository and LiteDB service come from the caller, while the client
        /// repository and logger are resolved from App.ServiceProvider. ModulePath is loaded from
        /// configuration before the auto-detection subscription is attached. Because WhenAnyValue
        /// emits the current value on subscribe, a stored valid path is scanned about 1.5 seconds
        /// after the wizard is built.
        /// </summary>
        public OnboardWizardViewModel(ConfigurationSettingsRepository configRepo, SharedLiteDbService sharedLiteDbService)
        {
            _sharedLiteDbService = sharedLiteDbService;
            // GetRequiredService throws for an unregistered type, but the ?. covers only a null
            // provider, and the ! just silences the nullable warning. These two fields can
            // therefore still be null: logging calls use ?. and are skipped, and repository calls
            // sit inside try blocks whose catch then runs.
            _clientRepository = App.ServiceProvider?.GetRequiredService<ClientRepository>()!;
            _loggingService = App.ServiceProvider?.GetRequiredService<LoggingService>()!;

            _configRepo = configRepo;
            // Starts false, so Next stays disabled on step 1 until sign-in and sync both succeed.
            IsAuthenticated = false;

            // Inverts the sync flag: while the post-login sync runs, the validate command reports
            // it cannot execute.
            var canValidateUser = this.WhenAnyValue(x => x.IsLoginSyncInProgress)
    .Select(isInProgress => !isInProgress);
            ValidateUserCommand = ReactiveCommand.CreateFromTask(ValidateUser, canValidateUser);
            // CreateFromTask would route unhandled exceptions to the command's ThrownExceptions.
            // SaveAndCloseAsync catches its own, so failures surface through ValidationMessage
            // instead.
            FinishCommand = ReactiveCommand.CreateFromTask(SaveAndCloseAsync);
            // Initialize module detection command
            DetectModulesCommand = ReactiveCommand.CreateFromTask(DetectModulesManually);

            // Recomputed whenever the step, authentication flag, folder path or selected adapter
            // changes, with one rule per step. For example, on step 2 with ModulePath naming an
            // existing folder, the switch gives true, and true && 2 < 5 enables Next.
            var canProceed = this.WhenAnyValue(
                 x => x.CurrentStep,
                 x => x.IsAuthenticated,
                 x => x.ModulePath,
                 x => x.SelectedInterface,
                (step, authenticated, path, selectedInterface) =>
                {
                    bool result = step switch
                    {
                        1 => authenticated,
                        2 => !string.IsNullOrEmpty(path) && Directory.Exists(path),
                        3 => selectedInterface != null,
                        4 => true, // Can always proceed to save and close
                        5 => false, // Can't proceed from close step
                        _ => false
                    };

                    // The switch yields true for step 4, but ShowNextButton hides Next there. This
                    // guard also rules out any step at or beyond TotalSteps.
                    return result && step < TotalSteps;
                });

            // Same rule as ShowPreviousButton: Back is allowed only on steps 2 to 4, so step 5
            // cannot be left while the finish sequence runs.
            var canGoToPrevious = this.WhenAnyValue(x => x.CurrentStep)
                .Select(step => step > 1 && step != 5);

            // GoToNextStep and GoToPreviousStep also check the bounds, so direct calls stay within
            // 1 to TotalSteps.
            NextCommand = ReactiveCommand.Create(GoToNextStep, canProceed);
            PreviousCommand = ReactiveCommand.Create(GoToPreviousStep, canGoToPrevious);
            CloseCommand = ReactiveCommand.Create(CloseWizard);
            BrowseCommand = ReactiveCommand.CreateFromTask(BrowseForModulePath);



            // Log command initialization
            _loggingService?.LogInformation("[OnboardWizardViewModel] Commands initialized");
            _loggingService?.LogInformation($"[OnboardWizardViewModel] FinishCommand is null: {FinishCommand == null}");

            // Runs before ModulePath is loaded and while SelectedInterface is still null. No
            // adapter matches a previous choice, so the first one in sorted order is
            // auto-selected.
            LoadNetworkInterfaces();

            // Load default path from config if needed
            ConfigurationSettings? configurationSettings = _configRepo.GetConfigurationSettings();
            // A missing setting becomes an empty string, so the path checks never see null. The
            // pipeline below emits this value at once and drops empty or nonexistent paths. It
            // waits until 1.5 seconds pass with no newer value, returns to the UI thread and runs
            // DetectModulesInPath. SelectMany lets a new scan start while an earlier one is still
            // running, and the error handler only logs.
            ModulePath = configurationSettings?.ModuleInstallationPath ?? "";
            // Auto-detect modules when module path is available on wizard load
            this.WhenAnyValue(x => x.ModulePath)
                .Where(path => !string.IsNullOrEmpty(path) && Directory.Exists(path))
                .Throttle(TimeSpan.FromMilliseconds(1500)) // Wait 1.5 seconds after path changes to give user time to finish typing
                .ObserveOn(RxApp.MainThreadScheduler)
                .SelectMany(path => Observable.FromAsync(() => DetectModulesInPath(path)))
                .Subscribe(_ => { }, ex => _loggingService?.LogError($"[OnboardWizardViewModel] Error in module auto-detection: {ex.Message}", ex));
        }

        /// <summary>
        /// The automatic scan used by the throttled pipeline. It reports the detector's count
        /// through DetectedModulesCount, HasDetectedModules and ModuleDetectionStatus and never
        /// touches ValidationMessage. It catches every exception itself, so the pipeline's error
        /// handler is not reached from here.
        /// </summary>
        private async Task DetectModulesInPath(string path)
        {
            try
            {
                // The pipeline filters these cases already, but the folder can disappear during
                // the throttle wait. The early return resets the three outputs to their empty
                // state, and the finally block still clears the busy flag.
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                {
                    DetectedModulesCount = 0;
                    HasDetectedModules = false;
                    ModuleDetectionStatus = "";
                    return;
                }

                IsModuleDetectionInProgress = true;
                ModuleDetectionStatus = "Scanning for existing modules...";

                // A fresh detector for each scan. The count runs on a thread-pool thread through
                // Task.Run, and the await resumes on the UI context before the properties are set.
                var detector = new OnboardingModuleDetector();

                // Run detection in background to avoid UI blocking
                var moduleCount = await Task.Run(() => detector.CountExistingModules(path));

                DetectedModulesCount = moduleCount;
                HasDetectedModules = moduleCount > 0;

                if (moduleCount > 0)
                {
                    ModuleDetectionStatus = $"Found {moduleCount} existing module(s) in selected path";
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Auto-detected {moduleCount} modules in {path}");
                }
                else
                {
                    ModuleDetectionStatus = "No existing modules found in selected path";
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] No modules found in {path}");
                }
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in DetectModulesInPath: {ex.Message}", ex);
                ModuleDetectionStatus = "Error scanning for modules";
                DetectedModulesCount = 0;
                HasDetectedModules = false;
            }
            finally
            {
                IsModuleDetectionInProgress = false;
            }
        }

        /// <summary>
        /// The manual variant behind DetectModulesCommand. It calls
        /// DetectAndRegisterExistingModules rather than CountExistingModules and reports through
        /// ValidationMessage as well as ModuleDetectionStatus. An invalid path sets a red prompt
        /// and returns before the busy flag is raised.
        /// </summary>
        private async Task DetectModulesManually()
        {
            try
            {
                if (string.IsNullOrEmpty(ModulePath) || !Directory.Exists(ModulePath))
                {
                    ValidationMessage = "Please select a valid module installation path first.";
                    ValidationMessageBrush = Brushes.Red;
                    return;
                }

                IsModuleDetectionInProgress = true;
                ValidationMessage = "Detecting existing modules...";
                ValidationMessageBrush = Brushes.Blue;

                // ModulePath is read inside the Task.Run lambda when the lambda runs on the pool
                // thread, so the detector receives the value current at that moment.
                var detector = new OnboardingModuleDetector();

                // Run detection in background
                var detectedCount = await Task.Run(() => detector.DetectAndRegisterExistingModules(ModulePath));

                // Finding zero modules is not an error: the message turns blue, not red.
                DetectedModulesCount = detectedCount;
                HasDetectedModules = detectedCount > 0;

                if (detectedCount > 0)
                {
                    ValidationMessage = $"Successfully detected and registered {detectedCount} existing modules!";
                    ValidationMessageBrush = Brushes.Green;
                    ModuleDetectionStatus = $"Registered {detectedCount} existing module(s)";
                }
                else
                {
                    ValidationMessage = "No existing modules found in the selected path.";
                    ValidationMessageBrush = Brushes.Blue;
                    ModuleDetectionStatus = "No existing modules found";
                }
            }
            catch (Exception ex)
            {
                ValidationMessage = $"Error during module detection: {ex.Message}";
                ValidationMessageBrush = Brushes.Red;
                ModuleDetectionStatus = "Error during module detection";
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in DetectModulesManually: {ex.Message}", ex);
            }
            finally
            {
                IsModuleDetectionInProgress = false;
            }
        }

        /// <summary>
        /// The finish sequence, entered from step 4. It switches to step 5 at once so the progress
        /// view shows, then runs in order: field checks, the machine-limit check, the local
        /// configuration save, registration of modules already in the folder, the database save for
        /// a new machine, the completion flag file and the module-record update. The two checks and
        /// the database save return to step 4 on failure. Detection, flag and record-update errors
        /// are logged and skipped. Any other exception reaches the outer catch, which also returns
        /// to step 4.
        /// </summary>
        public async Task SaveAndCloseAsync()
        {
            try
            {
                _loggingService?.LogInformation("[OnboardWizardViewModel] SaveAndCloseAsync started");
                // On step 5 with IsSetupComplete false, no navigation button is visible until the
                // sequence ends or returns to step 4.
                CurrentStep = 5;

                await Task.Delay(500); // Give UI time to render the close step

                // Validate all fields
                ValidationMessage = "Validating configuration...";
                ValidationMessageBrush = Brushes.Blue;
                _loggingService?.LogInformation("[OnboardWizardViewModel] Starting field validation");

                // ValidateAllFields writes its own red message, so only the step needs resetting
                // here.
                if (!ValidateAllFields())
                {
                    _loggingService?.LogInformation("[OnboardWizardViewModel] Field validation failed");
                    // Back on step 4, Finish is visible again and the user can retry.
                    CurrentStep = 4;
                    return;
                }

                _loggingService?.LogInformation("[OnboardWizardViewModel] Field validation passed, checking machine count");

                // Validate machine count not exceeded
                var machineCountValidation = await ValidateMachineCountAsync();
                // IsValid is false when no client is loaded, when the limit is reached or when the
                // check threw. The result carries the message and colour to show.
                if (!machineCountValidation.IsValid)
                {
                    _loggingService?.LogInformation("[OnboardWizardViewModel] Machine validation failed completely");
                    ValidationMessage = machineCountValidation.Message;
                    ValidationMessageBrush = machineCountValidation.MessageBrush;
                    CurrentStep = 4;
                    return;
                }

                _loggingService?.LogInformation($"[OnboardWizardViewModel] Machine validation passed, AllowSaveToDatabase: {machineCountValidation.AllowSaveToDatabase}");

                _loggingService?.LogInformation("[OnboardWizardViewModel] Saving local configuration");

                // First save local configuration
                ValidationMessage = "Saving configuration...";
                ValidationMessageBrush = Brushes.Blue;
                // SaveLocalConfigurationAsync logs and swallows its own errors, so the sequence
                // continues past this line even if the local save failed.
                await SaveLocalConfigurationAsync();

                _loggingService?.LogInformation("[OnboardWizardViewModel] Starting module detection...");
                // Auto-detect and register existing modules after successful configuration save
                ValidationMessage = "Detecting existing modules...";
                ValidationMessageBrush = Brushes.Blue;

                try
                {
                    IsModuleDetectionInProgress = true;
                    // A static async call on OnboardingModuleDetector, made only after
                    // SaveLocalConfigurationAsync has returned.
                    var modulesCount = await OnboardingModuleDetector.RegisterExistingModulesOnOnboardingAsync(ModulePath);

                    // The pauses in both branches keep the message on screen before the next
                    // status overwrites it: 1.5 s after a hit, 1 s otherwise.
                    if (modulesCount > 0)
                    {
                        _loggingService?.LogInformation($"[OnboardWizardViewModel] Successfully detected and registered {modulesCount} existing modules");
                        ValidationMessage = $"Detected {modulesCount} existing modules. Continuing setup...";
                        ValidationMessageBrush = Brushes.Green;
                        DetectedModulesCount = modulesCount;
                        HasDetectedModules = true;
                        ModuleDetectionStatus = $"Registered {modulesCount} existing module(s)";

                        // Brief pause to show the success message
                        await Task.Delay(1500);
                    }
                    else
                    {
                        _loggingService?.LogInformation("[OnboardWizardViewModel] No existing modules detected in the installation path");
                        ValidationMessage = "No existing modules found. Continuing setup...";
                        ValidationMessageBrush = Brushes.Blue;
                        DetectedModulesCount = 0;
                        HasDetectedModules = false;
                        ModuleDetectionStatus = "No existing modules found";

                        // Brief pause to show the message
                        await Task.Delay(1000);
                    }
                }
                catch (Exception detectionEx)
                {
                    // A detection failure does not stop setup. The counters keep their previous
                    // values, and only the message and status text change.
                    _loggingService?.LogError($"[OnboardWizardViewModel] Module detection failed: {detectionEx.Message}", detectionEx);

                    // Show error but don't stop the setup process
                    ValidationMessage = "Module detection encountered an issue, but continuing setup...";
                    ValidationMessageBrush = Brushes.Orange;
                    ModuleDetectionStatus = "Error during module detection";

                    // Brief pause to show the error message
                    await Task.Delay(1000);
                }
                finally
                {
                    // Runs in every case before the database step, including after the catch
                    // above.
                    IsModuleDetectionInProgress = false;
                }

                // Only save to database if it's a new machine
                if (machineCountValidation.AllowSaveToDatabase)
                {
                    // Reached only when ValidateMachineCountAsync found the MAC address absent
                    // from the client's list and the count under the limit. A known machine takes
                    // the else branch and skips both databases.
                    _loggingService?.LogInformation("[OnboardWizardViewModel] Saving to databases (new machine)");
                    ValidationMessage = "Saving machine configuration...";
                    ValidationMessageBrush = Brushes.Blue;

                    // Returns false only when SaveMachineDataAsync catches an exception itself.
                    // Its ScyllaDB helpers log and absorb their own failures, so a server-side
                    // problem alone still yields true.
                    var dbSaveResult = await SaveMachineDataAsync();

                    if (!dbSaveResult)
                    {
                        ValidationMessage = "Failed to save machine data. Please try again.";
                        ValidationMessageBrush = Brushes.Red;
                        // The machine was already taken back out of the in-memory list in
                        // SaveMachineDataAsync's catch, so pressing Finish again starts from the
                        // earlier list.
                        CurrentStep = 4;
                        return;
                    }

                    ValidationMessage = "Machine configuration saved successfully!";
                    ValidationMessageBrush = Brushes.Green;

                    // Give user a moment to see the message
                    await Task.Delay(1000);
                }
                else
                {
                    // Existing machine: the message only reports that local configuration changed.
                    _loggingService?.LogInformation("[OnboardWizardViewModel] Skipping database save (duplicate machine)");
                    ValidationMessage = "Configuration updated successfully!";
                    ValidationMessageBrush = Brushes.Green;
                    await Task.Delay(1000);
                }

                // Show final setup message
                ValidationMessage = "Finalizing setup...";
                ValidationMessageBrush = Brushes.Blue;

                try
                {
                    // The flag path is AppState.DataDirectory plus a fixed file name.
                    // CreateDirectory does nothing if the folder exists, and WriteAllText
                    // overwrites any earlier flag.
                    var flagPath = Path.Combine(AppState.DataDirectory, "onboarding_completed.flag");
                    Directory.CreateDirectory(Path.GetDirectoryName(flagPath));
                    File.WriteAllText(flagPath, "done");
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Onboarding completion flag created: {flagPath}");
                }
                catch (Exception flagEx)
                {
                    // A failure to write the flag is logged and setup continues.
                    _loggingService?.LogError($"[OnboardWizardViewModel] Failed to create onboarding flag", flagEx);
                }

                // Update module management records with correct client/machine IDs
                try
                {
                    _loggingService?.LogInformation("[OnboardWizardViewModel] Updating module records with client/machine info...");
                    ValidationMessage = "Updating module records...";
                    ValidationMessageBrush = Brushes.Blue;

                    // A synchronous static call, made after the local save and the database save.
                    // Unless the local save failed, the client ID and MAC address are already in
                    // configuration and AppState by now.
                    OnboardingModuleDetector.UpdateModuleRecordsAfterOnboarding();

                    // Give user a moment to see the message
                    await Task.Delay(1000);
                }
                catch (Exception ex)
                {
                    _loggingService?.LogError($"[OnboardWizardViewModel] Error updating module records after onboarding: {ex.Message}", ex);
                    // Don't fail the entire setup process, just log the error
                }

                // Mark setup as complete
                IsSetupComplete = true;
                // IsSetupComplete, set just above, reveals the Close button; the window stays open
                // until the user presses it.
                ValidationMessage = "Setup completed successfully!";
                ValidationMessageBrush = Brushes.Green;

                _loggingService?.LogInformation("[OnboardWizardViewModel] Setup completed successfully");
            }
            catch (Exception ex)
            {
                // Catches anything not handled by the inner blocks. It shows the exception text in
                // red and returns to step 4 so Finish can be pressed again.
                ValidationMessage = $"Error during setup: {ex.Message}";
                ValidationMessageBrush = Brushes.Red;
                IsModuleDetectionInProgress = false;
                CurrentStep = 4; // Go back to Run Service step on error
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in SaveAndCloseAsync: {ex.Message}", ex);
                _loggingService?.LogError($"[OnboardWizardViewModel] Stack trace: {ex.StackTrace}", ex);
            }
        }

        /// <summary>
        /// Runs its checks in a fixed order and stops at the first failure, each with one red
        /// message: blank path, path missing on disk, no adapter, then adapter without a MAC
        /// address. Whitespace-only paths count as blank here, while canProceed tests only
        /// IsNullOrEmpty.
        /// </summary>
        private bool ValidateAllFields()
        {
            if (string.IsNullOrWhiteSpace(ModulePath))
            {
                ValidationMessage = "Please select a module installation path.";
                ValidationMessageBrush = Brushes.Red;
                return false;
            }

            if (!Directory.Exists(ModulePath))
            {
                ValidationMessage = "Selected module path does not exist. Please choose a valid directory.";
                ValidationMessageBrush = Brushes.Red;
                return false;
            }

            if (SelectedInterface is null)
            {
                ValidationMessage = "Please select a network interface.";
                ValidationMessageBrush = Brushes.Red;
                return false;
            }

            // Without a MAC address there is no machine ID to compare or store.
            if (string.IsNullOrWhiteSpace(SelectedInterface.MacAddress))
            {
                ValidationMessage = "Selected network interface does not have a valid MAC address.";
                ValidationMessageBrush = Brushes.Red;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Chooses among three outcomes using the client loaded at sign-in. A MAC already in the
        /// client's list is valid without a database save, even when the limit is full. Otherwise
        /// the current count must be below NoOfMachines. With 3 machines and a limit of 3, a known
        /// MAC passes as existing and a new one fails; with 2 of 3, a new MAC passes and is saved.
        /// There is no await, so it completes synchronously.
        /// </summary>
        private async Task<MachineValidationResult> ValidateMachineCountAsync()
        {
            try
            {
                // Check if current client has machine limit exceeded
                if (_currentClient == null)
                {
                    return new MachineValidationResult
                    {
                        IsValid = false,
                        AllowSaveToDatabase = false,
                        Message = "Client data not available. Please re-validate your credentials.",
                        MessageBrush = Brushes.Red
                    };
                }

                // A null Machines list counts as zero machines.
                var currentMachineCount = _currentClient.Machines?.Count ?? 0;
                var maxMachines = _currentClient.NoOfMachines;

                // Check if the current machine is already registered
                bool isExistingMachine = _currentClient.Machines?.Any(m =>
                    string.Equals(m.MachineID, SelectedInterface.MacAddress, StringComparison.OrdinalIgnoreCase)) == true;

                // The MAC match ignores case, so a stored lower-case ID still matches the
                // upper-case hex built in LoadNetworkInterfaces.
                if (isExistingMachine)
                {
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Machine {SelectedInterface.MacAddress} already exists, will save local config only");
                    return new MachineValidationResult
                    {
                        IsValid = true,
                        AllowSaveToDatabase = false, // Don't save to database, local config only
                        Message = "This machine (MAC address) is already registered for this client, but local configuration will be saved.",
                        MessageBrush = Brushes.Orange
                    };
                }

                // If machine doesn't exist, check if adding it would exceed the limit
                if (currentMachineCount >= maxMachines)
                {
                    return new MachineValidationResult
                    {
                        IsValid = false,
                        AllowSaveToDatabase = false,
                        Message = $"Number of machines ({currentMachineCount}) already assigned to this client has reached the maximum limit ({maxMachines}). Please contact admin to increase the machine limit.",
                        MessageBrush = Brushes.Red
                    };
                }

                return new MachineValidationResult
                {
                    IsValid = true,
                    AllowSaveToDatabase = true, // New machine, save to database
                    Message = "Machine validation passed.",
                    MessageBrush = Brushes.Green
                };
            }

            catch (Exception ex)
            {
                // Any exception becomes an invalid result, so the caller shows the error and
                // returns to step 4 instead of continuing.
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in ValidateMachineCountAsync: {ex.Message}", ex);
                return new MachineValidationResult
                {
                    IsValid = false,
                    AllowSaveToDatabase = false,
                    Message = $"Error validating machine count: {ex.Message}",
                    MessageBrush = Brushes.Red
                };
            }
        }
        /// <summary>
        /// A plain result carrier. IsValid false stops the finish sequence. IsValid true with
        /// AllowSaveToDatabase false means an already-registered machine, so only local
        /// configuration is saved. Both true means a new machine for LiteDB and ScyllaDB. The
        /// caller shows Message and MessageBrush only when IsValid is false.
        /// </summary>
        public class MachineValidationResult
        {
            public bool IsValid { get; set; }
            public bool AllowSaveToDatabase { get; set; }
            public string Message { get; set; }
            public IBrush MessageBrush { get; set; }
        }


        /// <summary>
        /// Writes the chosen folder, the adapter as SelectedMachine and, when a client is loaded,
        /// its ClientID into the stored configuration record. It then mirrors the folder, MAC and
        /// client ID into AppState. There is no await, so it completes synchronously. Every
        /// exception is logged and swallowed, so callers cannot tell whether it succeeded.
        /// </summary>
        private async Task SaveLocalConfigurationAsync()
        {
            try
            {
                _loggingService?.LogInformation("[OnboardWizardViewModel] Saving local configuration only");

                // Get the existing configuration record and update it
                var existingConfig = _configRepo.GetConfigurationSettings();
                // With no stored record nothing goes to the repository, but AppState is still
                // updated below.
                if (existingConfig != null)
                {
                    // Update the existing record
                    existingConfig.ModuleInstallationPath = ModulePath;
                    // A new Machines object replaces any earlier selection; its MachineID is the
                    // formatted MAC address.
                    existingConfig.SelectedMachine = new Machines()
                    {
                        MachineID = SelectedInterface.MacAddress,
                        Name = SelectedInterface.Name,
                        Type = SelectedInterface.Description,
                        IsActive = true
                    };

                    // Include ClientId from current client
                    if (_currentClient != null)
                    {
                        existingConfig.ClientID = _currentClient.ClientID;
                        _loggingService?.LogInformation($"[OnboardWizardViewModel] Added ClientId to configuration: {_currentClient.ClientID}");
                    }
                    else
                    {
                        _loggingService?.LogInformation("[OnboardWizardViewModel] Warning: No current client available to set ClientId");
                    }

                    // Save the updated record
                    _configRepo.Update(existingConfig);

                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Local configuration saved - MAC: {SelectedInterface.MacAddress}, Path: {ModulePath}, ClientId: {existingConfig.ClientID}");
                }
                else
                {
                    _loggingService?.LogInformation("[OnboardWizardViewModel] Warning: No configuration settings found to update");
                }

                // Update AppState directly
                AppState.ConfigurationSettings.ModuleInstallationPath = ModulePath;
                // The MAC goes onto AppState.Instance, while the folder and client ID go onto the
                // static AppState.ConfigurationSettings.
                AppState.Instance.MachineMacID = SelectedInterface.MacAddress;

                // Update AppState ClientId as well
                if (_currentClient != null && AppState.ConfigurationSettings != null)
                {
                    AppState.ConfigurationSettings.ClientID = _currentClient.ClientID;
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Updated AppState ClientId: {_currentClient.ClientID}");
                }
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error saving local configuration: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Adds the selected adapter as a new machine in four stages: the in-memory client, its
        /// LiteDB document, the ScyllaDB clients row with client_machines, and pending LogSync
        /// rows. It returns true unless an exception escapes to the catch here. That means a
        /// failure up to and including the LiteDB write, since the ScyllaDB helpers absorb their
        /// own errors.
        /// </summary>
        private async Task<bool> SaveMachineDataAsync()
        {
            // Declared outside the try so the catch can remove this same instance. If an exception
            // comes before assignment, Remove(null) finds nothing.
            Machines newMachine = null;
            try
            {
                newMachine = new Machines
                {
                    MachineID = SelectedInterface.MacAddress,
                    Name = SelectedInterface.Name,
                    Type = SelectedInterface.Description,
                    IsActive = true
                };

                // Update local LiteDB
                if (_currentClient.Machines == null)
                {
                    // A client loaded without machines gets an empty list, so the Add below never
                    // meets null.
                    _currentClient.Machines = new List<Machines>();
                }
                // The in-memory list is changed before LiteDB is written; a failed save takes
                // the machine out again below.
                _currentClient.Machines.Add(newMachine);

                // Update LiteDB
                ValidationMessage = "Saving to local database...";
                ValidationMessageBrush = Brushes.Blue;

                // Replaces the stored Client document, matched by its id, with the in-memory
                // object that now includes the new machine.
                _sharedLiteDbService.Execute(db =>
                {
                    var clientCollection = db.GetCollection<Client>("Client");
                    clientCollection.Update(_currentClient);
                });

                // Update ScyllaDB
                ValidationMessage = "Updating server database...";
                ValidationMessageBrush = Brushes.Blue;

                await UpdateScyllaDbClientAsync(newMachine);

                // Add machine data for synchronization
                await AddMachineDataForSynchronizationAsync(newMachine);

                // The ScyllaDB helpers absorb their own errors, so this log line and the true
                // result are reached even when the server write was only logged as failed.
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Successfully added machine {newMachine.MachineID} to client {_currentClient.ClientID}");

                return true;
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in SaveMachineDataAsync: {ex.Message}", ex);
                _currentClient.Machines?.Remove(newMachine);
                ValidationMessage = $"Error saving machine data: {ex.Message}";
                ValidationMessageBrush = Brushes.Red;
                return false;
            }
        }

        /// <summary>
        /// Adds the machine to the client's machines collection in ScyllaDB by read-modify-write.
        /// It reads the client row, copies the existing machines, returns early if the MAC is
        /// already there, appends the new entry and writes the whole list back with a prepared
        /// UPDATE. After that write it records the pair in client_machines. Any exception switches
        /// to UpdateScyllaDbWithSimpleSetAddition, and if that also throws the error is only
        /// logged, so this method does not throw.
        /// </summary>
        private async Task UpdateScyllaDbClientAsync(Machines newMachine)
        {
            try
            {
                var authService = new ScyllaAuthService();
                var scyllaSession = authService.GetSession();
                // ClientID is a string locally but a Guid key in ScyllaDB. A malformed value
                // throws here and goes to the fallback, which parses it again.
                var clientId = Guid.Parse(_currentClient.ClientID);

                _loggingService?.LogInformation($"[OnboardWizardViewModel] Attempting to add machine {newMachine.MachineID} to client {clientId}");

                // Register UDT mappings first
                RegisterUdtMappings(scyllaSession);

                // Get current Clients from ScyllaDB
                var clientTable = new Table<Clients>(scyllaSession);
                // FirstOrDefault() builds a single-row query that Execute() runs synchronously;
                // null means no row has this key.
                var currentClient = clientTable.Where(c => c.ClientID == clientId).FirstOrDefault().Execute();

                if (currentClient == null)
                {
                    throw new InvalidOperationException($"Client with ID {clientId} not found in ScyllaDB");
                }

                // Get existing machines
                var existingMachines = new List<Machine>();
                // If reading the machines column throws, the new entry is added to an empty list
                // instead.
                try
                {
                    if (currentClient.Machines != null)
                    {
                        existingMachines = currentClient.Machines.ToList();
                    }
                }
                catch (Exception readEx)
                {
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Warning: Could not read existing machines: {readEx.Message}");
                }

                // Add new machine
                var machineToAdd = new Machine
                {
                    MachineID = newMachine.MachineID,
                    Name = newMachine.Name,
                    Type = newMachine.Type,
                    IsActive = newMachine.IsActive,
                    IsDeleted = false
                };

                // Check if machine already exists
                if (existingMachines.Any(m => m.MachineID == newMachine.MachineID))
                {
                    // Already present: the method returns without writing client_machines either.
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Machine {newMachine.MachineID} already exists in ScyllaDB");
                    return;
                }

                // Add to the list
                existingMachines.Add(machineToAdd);

                // Update using direct UPDATE statement with the complete list
                var updateClientQuery = @"UPDATE clients SET machines = ? WHERE client_id = ?";
                // The statement is prepared on every call. Binding the full list replaces the
                // column's previous contents with it.
                var updateClientStatement = await scyllaSession.PrepareAsync(updateClientQuery);
                await scyllaSession.ExecuteAsync(updateClientStatement.Bind(existingMachines, clientId));

                _loggingService?.LogInformation($"[OnboardWizardViewModel] Successfully updated ScyllaDB with machine {newMachine.MachineID}");

                // Runs only after the clients row was written. Failures inside it are logged there
                // and never reach the catch below.
                await InsertIntoClientMachinesAsync(scyllaSession, clientId, newMachine.MachineID);

            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error updating ScyllaDB: {ex.Message}", ex);
                _loggingService?.LogError($"[OnboardWizardViewModel] Stack trace: {ex.StackTrace}", ex);

                // Try alternative approach using raw CQL
                try
                {
                    // Second attempt: an additive UPDATE that does not depend on reading the
                    // current list.
                    await UpdateScyllaDbWithSimpleSetAddition(newMachine);
                }
                catch (Exception fallbackEx)
                {
                    _loggingService?.LogError($"[OnboardWizardViewModel] Fallback method also failed: {fallbackEx.Message}", fallbackEx);
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] WARNING: ScyllaDB update failed, but local LiteDB was updated successfully.");
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Machine {newMachine.MachineID} will need to be synced to ScyllaDB manually.");
                    // Don't throw - let the local save continue successfully
                }
            }
        }

        /// <summary>
        /// Records the change in the LogSync table with one row per machine of the client. It reads
        /// every client_machines row for the client and builds one ModifiedChanges entry: the old
        /// value is the JSON of the rows without the new MAC, the new value is the JSON of all
        /// rows. Rows A, B and new C give three LogSync rows, each with old [A,B] and new [A,B,C].
        /// If C's client_machines insert failed earlier, old and new are the same.
        /// </summary>
        private async Task AddMachineDataForSynchronizationAsync(Machines newMachine)
        {
            try
            {
                var authService = new ScyllaAuthService();
                var scyllaSession = authService.GetSession();
                var clientId = Guid.Parse(_currentClient.ClientID);

                // Register UDT mappings first
                RegisterUdtMappings(scyllaSession);

                // Get the machines registered for this client
                var clientMachineTable = new Table<ClientMachines>(scyllaSession);
                // The query adds AllowFiltering, runs through ExecuteAsync and is materialized
                // once by ToList, so both lists below come from one read.
                var clientMachines = await clientMachineTable.Where(cm => cm.ClientID == clientId).AllowFiltering().ExecuteAsync();
                var clientMachineRows = clientMachines.ToList();
                var otherMachineRows = clientMachineRows
                    .Where(x => x.MachineID != newMachine.MachineID)  // Exclude the new machine
                    .ToList();

                // Create modified changes
                var modifiedChanges = new List<ModifiedChanges>()
                {
                    new ModifiedChanges
                    {
                        // The serialized row lists are stored as text under the property name
                        // Machines. TableName "clients" and EntityID, the client ID as a string,
                        // identify the changed record.
                        PropertyName = "Machines",
                        OldValue = SerializeValue(otherMachineRows),
                        NewValue = SerializeValue(clientMachineRows)
                    }
                };

                // Create sync records
                foreach (var machine in clientMachineRows)
                {
                    // Each insert is awaited before the next, so rows are written one at a time.
                    // An exception midway leaves the earlier rows in place and moves to the catch.
                    var logSyncTable = new Table<LogSync>(scyllaSession);
                    // Every row gets a new LogID, the same client and change list, the target
                    // machine's ID, status "P" and local time from DateTime.Now.
                    var logSyncData = new LogSync()
                    {
                        ClientID = clientId,
                        EntityID = clientId.ToString(),
                        LogID = Guid.NewGuid(),
                        MachineID = machine.MachineID,
                        ModifiedChanges = modifiedChanges,
                        Status = "P",
                        TableName = "clients",
                        CreatedOn = DateTime.Now
                    };
                    await logSyncTable.Insert(logSyncData).ExecuteAsync();
                }
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error updating ScyllaDB: {ex.Message}", ex);
                _loggingService?.LogError($"[OnboardWizardViewModel] Stack trace: {ex.StackTrace}", ex);

                try
                {
                    // Runs the same set-addition fallback as UpdateScyllaDbClientAsync, which
                    // appends the machine to the clients row again and retries the client_machines
                    // insert. No LogSync rows are retried.
                    await UpdateScyllaDbWithSimpleSetAddition(newMachine);
                }
                catch (Exception fallbackEx)
                {
                    _loggingService?.LogError($"[OnboardWizardViewModel] Fallback method also failed: {fallbackEx.Message}", fallbackEx);
                    _loggingService?.LogInformation("[OnboardWizardViewModel] WARNING: ScyllaDB update failed, but local LiteDB was updated successfully.");
                }
            }
        }

        /// <summary>
        /// Null becomes the literal "null". A serializer exception falls back to ToString, and a
        /// null ToString result also becomes "null".
        /// </summary>
        private string SerializeValue(object value)
        {
            if (value == null) return "null";
            try
            {
                return JsonSerializer.Serialize(value);
            }
            catch
            {
                return value.ToString() ?? "null";
            }
        }

        /// <summary>
        /// Registers how Machine and ModifiedChanges map to their user-defined types on the given
        /// session. The machines column and the change entries depend on these maps. Each ScyllaDB
        /// path here calls it before its reads and writes. A failure is logged at information
        /// level, and the caller carries on.
        /// </summary>
        private void RegisterUdtMappings(ISession session)
        {
            try
            {
                // Machine is mapped through UdtMap.For without a type name, while ModifiedChanges
                // names modified_changes explicitly. Each property is tied to its snake_case
                // field.
                session.UserDefinedTypes.Define(
                    UdtMap.For<Evbetro.HubSynchronization.ScyllaDbModel.Machine>()
                        .Map(m => m.MachineID, "machine_id")
                        .Map(m => m.Name, "name")
                        .Map(m => m.Type, "type")
                        .Map(m => m.IsActive, "is_active")
                        .Map(m => m.IsDeleted, "is_deleted"),
                    UdtMap.For<ModifiedChanges>("modified_changes")
                    .Map(m => m.PropertyName, "property_name")
                    .Map(m => m.OldValue, "old_value")
                    .Map(m => m.NewValue, "new_value")
                );
                _loggingService?.LogInformation("[OnboardWizardViewModel] UDT mappings registered successfully");
            }
            catch (Exception ex)
            {
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Warning: Could not register UDT mappings: {ex.Message}");
            }
        }

        /// <summary>
        /// A fallback write that appends one element to the machines collection with a + update, so
        /// existing entries are neither read nor rewritten. Unlike the primary path, it sets no
        /// is_deleted field and does not check for an existing entry. On success it records the
        /// pair in client_machines. Any exception is logged and rethrown to the caller's fallback
        /// handler.
        /// </summary>
        private async Task UpdateScyllaDbWithSimpleSetAddition(Machines newMachine)
        {
            try
            {
                var authService = new ScyllaAuthService();
                var scyllaSession = authService.GetSession();
                var clientId = Guid.Parse(_currentClient.ClientID);

                _loggingService?.LogInformation("[OnboardWizardViewModel] Trying simple set addition approach...");

                // Use set addition instead of replacing the entire set
                // This is much safer and preserves existing machines
                var simpleUpdateQuery = "UPDATE clients SET machines = machines + {{machine_id: ?, name: ?, type: ?, is_active: ?}} WHERE client_id = ?";

                // Prepared on every call. The markers are bound in order: machine ID, name, type,
                // active flag, then client ID.
                var preparedStatement = await scyllaSession.PrepareAsync(simpleUpdateQuery);
                await scyllaSession.ExecuteAsync(preparedStatement.Bind(
                    newMachine.MachineID,
                    newMachine.Name,
                    newMachine.Type,
                    newMachine.IsActive,
                    clientId
                ));

                _loggingService?.LogInformation($"[OnboardWizardViewModel] Successfully updated ScyllaDB with simple set addition for machine {newMachine.MachineID}");

                await InsertIntoClientMachinesAsync(scyllaSession, clientId, newMachine.MachineID);
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Simple set addition failed: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Adds a client/machine row to client_machines unless one with both keys already exists.
        /// The existence check and the insert both use synchronous Execute calls, and the method
        /// contains no await. Every exception is logged and swallowed, so callers continue
        /// regardless.
        /// </summary>
        private async Task InsertIntoClientMachinesAsync(ISession scyllaSession, Guid clientId, string machineId)
        {
            try
            {
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Checking if machine exists in client_machines table - Client: {clientId}, Machine: {machineId}");

                var clientMachineTable = new Table<ClientMachines>(scyllaSession);

                // Check if record already exists before attempting insert
                var existingRecord = clientMachineTable
                    .Where(cm => cm.ClientID == clientId && cm.MachineID == machineId)
                    .Execute()
                    .FirstOrDefault();

                if (existingRecord != null)
                {
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Machine {machineId} already exists in client_machines table for client {clientId}, skipping insert");
                    return;
                }

                _loggingService?.LogInformation($"[OnboardWizardViewModel] Inserting new record into client_machines table - Client: {clientId}, Machine: {machineId}");

                // LastSyncedOn uses UTC, while the LogSync rows use local time.
                var clientMachine = new Evbetro.HubSynchronization.ScyllaDbModel.ClientMachines
                {
                    ClientID = clientId,
                    MachineID = machineId,
                    IsActive = true,
                    LastSyncedOn = DateTime.UtcNow
                };

                clientMachineTable.Insert(clientMachine).Execute();
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Successfully inserted into client_machines table - Client: {clientId}, Machine: {machineId}");
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"Error inserting into client_machines table: {ex.Message}", ex);
                _loggingService?.LogError($"Stack trace: {ex.StackTrace}", ex);
                _loggingService?.LogError($"WARNING: client_machines insert failed, but clients table was updated successfully.", ex);
            }
        }

        /// <summary>
        /// The step 1 handler. Blank fields stop with a red prompt before any network call.
        /// Otherwise ScyllaAuthService checks the credentials, and on success SyncAllDataAsync
        /// loads the data and may set IsAuthenticated. A failed check shows the result's own
        /// message. An exception shows a red message and clears IsAuthenticated.
        /// </summary>
        private async Task ValidateUser()
        {
            try
            {
                // Basic validation
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    ValidationMessage = "Please enter your User Email ID.";
                    ValidationMessageBrush = Brushes.Red;
                    return;
                }

                if (string.IsNullOrWhiteSpace(Password))
                {
                    ValidationMessage = "Please enter your password.";
                    ValidationMessageBrush = Brushes.Red;
                    return;
                }

                ValidationMessage = "Validating credentials...";
                ValidationMessageBrush = Brushes.Blue;

                // Validate against Cassandra/ScyllaDB
                var authService = new ScyllaAuthService();
                // The same service instance is passed on, so the sync takes its session from the
                // service that validated the user.
                var validationResult = await authService.ValidateUserAsync(UserId, Password);

                if (validationResult.IsSuccess)
                {
                    ValidationMessage = "User validated successfully. Syncing data...";
                    ValidationMessageBrush = Brushes.Green;

                    // Sync data from ScyllaDB to LiteDB
                    await SyncAllDataAsync(authService, validationResult.User);
                }
                else
                {
                    ValidationMessage = validationResult.Message;
                    ValidationMessageBrush = Brushes.Red;
                    IsAuthenticated = false;
                }
            }
            catch (Exception ex)
            {
                ValidationMessage = $"Validation error: {ex.Message}";
                ValidationMessageBrush = Brushes.Red;
                IsAuthenticated = false;
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in ValidateUser: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs the full ScyllaDB-to-LiteDB sync after sign-in, then loads the client. The user
        /// argument is dynamic, so user.UserId is resolved at run time and the LoadClientDataAsync
        /// call is bound dynamically. IsAuthenticated becomes true only when the sync succeeds and
        /// a client is loaded. Every exit clears IsLoginSyncInProgress, which re-enables the
        /// validate command.
        /// </summary>
        private async Task SyncAllDataAsync(ScyllaAuthService authService, dynamic user)
        {
            try
            {
                // Cleared so the sync progress view, not an old message, shows while syncing.
                ValidationMessage = "";

                // Set sync in progress state
                IsLoginSyncInProgress = true;
                SyncProgressPercentage = 0;
                CurrentSyncStep = "Initializing sync...";

                // Create sync orchestrator
                var session = authService.GetSession();
                var mainDatabaseSettings = App.ServiceProvider.GetRequiredService<MainDatabaseSettings>();
                // A new orchestrator for each sync, built from the validated session plus the main
                // LiteDB path and password in the registered MainDatabaseSettings.
                var syncOrchestrator = new SyncOrchestratorService(session, mainDatabaseSettings.DBPath, mainDatabaseSettings.Password);

                // Create progress handler with Avalonia Dispatcher
                var progressReporter = new Progress<SyncProgressInfo>(progressInfo =>
                {
                    // Progress<T> runs this callback on the context captured at its construction,
                    // or on the thread pool if there is none. Posting to Dispatcher.UIThread puts
                    // the property updates on the UI thread either way. The discard means the
                    // callback does not wait for them.
                    _ = Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        SyncProgressPercentage = progressInfo.ProgressPercentage;
                        CurrentSyncStep = progressInfo.CurrentStepName;
                    });
                });

                // Perform syncing using the new orchestrator
                var syncResult = await syncOrchestrator.SyncAllAsync(user.UserId, progressReporter);
                if (syncResult.Success)
                {
                    ValidationMessage = "Data synchronized successfully.";
                    ValidationMessageBrush = Brushes.Green;

                    // Load client data for machine validation
                    await LoadClientDataAsync(user.UserId);

                    // If no client is loaded, IsAuthenticated keeps its value and the message
                    // written by LoadClientDataAsync stays visible.
                    if (_currentClient != null)
                    {
                        IsAuthenticated = true;

                        // Use reusable methods for user feedback
                        var hasPackages = await CheckClientHasPackagesAsync();

                        // The package check only picks the wording and colour; authentication has
                        // succeeded either way. Both messages show machine usage as count/limit,
                        // for example 2/5.
                        if (hasPackages)
                        {
                            ValidationMessage = $"Authentication successful! Client: {_currentClient.Name} with packages assigned ({_currentClient.Machines?.Count ?? 0}/{_currentClient.NoOfMachines} machines). Click Next to continue.";
                            ValidationMessageBrush = Brushes.Green;
                        }
                        else
                        {
                            ValidationMessage = $"Authentication successful! Client: {_currentClient.Name} - no packages assigned yet ({_currentClient.Machines?.Count ?? 0}/{_currentClient.NoOfMachines} machines). Admin can assign packages later. Click Next to continue.";
                            ValidationMessageBrush = Brushes.Orange;
                        }
                    }

                    IsLoginSyncInProgress = false;
                }
                else
                {
                    // The orchestrator reports which step failed and why, and the two parts are
                    // joined with a newline.
                    ValidationMessage = $"Sync failed at: {syncResult.FailedStep}\n{syncResult.FailureReason}";
                    ValidationMessageBrush = Brushes.Red;
                    IsAuthenticated = false;
                    IsLoginSyncInProgress = false;
                }
            }

            catch (Exception ex)
            {
                ValidationMessage = $"Error during data sync: {ex.Message}";
                ValidationMessageBrush = Brushes.Red;
                IsAuthenticated = false;
                IsLoginSyncInProgress = false;
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in SyncAllDataAsync: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads all clients from the local repository after the sync, keeps those that are active
        /// and not deleted, and takes the first in repository order as _currentClient. Failures set
        /// a red message and IsAuthenticated false, and leave _currentClient as it was.
        /// </summary>
        private async Task LoadClientDataAsync(string userId)
        {
            try
            {
                // Get all clients first
                var allClients = _clientRepository.GetAllClients();
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Found {allClients.Count} total clients in database");

                // Filter active clients manually to avoid LINQ expression issues
                var activeClients = allClients.Where(c => c.IsActive && !c.IsDeleted).ToList();
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Found {activeClients.Count} active clients");

                // With no active clients the method returns before _currentClient is assigned.
                if (activeClients.Count == 0)
                {
                    ValidationMessage = "No active clients found in the database. Please contact admin.";
                    ValidationMessageBrush = Brushes.Red;
                    IsAuthenticated = false;
                    return;
                }

                // Use the first active client
                _currentClient = activeClients.First();

                if (_currentClient is null)
                {
                    ValidationMessage = "No active client found for this user. Please contact admin.";
                    ValidationMessageBrush = Brushes.Red;
                    IsAuthenticated = false;
                    return;
                }

                _loggingService?.LogInformation($"[OnboardWizardViewModel] Loaded client: {_currentClient.Name} with {_currentClient.Machines?.Count ?? 0}/{_currentClient.NoOfMachines} machines");
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Client ID: {_currentClient.ClientID}");

                // Only writes each existing machine to the log; no state changes here.
                if (_currentClient.Machines != null && _currentClient.Machines.Any())
                {
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Existing machines:");
                    foreach (var machine in _currentClient.Machines)
                    {
                        _loggingService?.LogInformation($"  - {machine.Name} ({machine.MachineID}) - Active: {machine.IsActive}");
                    }
                }
            }
            catch (Exception ex)
            {
                ValidationMessage = $"Error loading client data: {ex.Message}";
                ValidationMessageBrush = Brushes.Red;
                IsAuthenticated = false;
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in LoadClientDataAsync: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Counts every document in the local Package collection on a thread-pool thread through
        /// Task.Run, and reports whether there is at least one. Errors inside the LiteDB callback
        /// and around it both yield false, and so does a missing client.
        /// </summary>
        private async Task<bool> CheckClientHasPackagesAsync()
        {
            try
            {
                if (_currentClient == null) return false;

                bool hasPackages = false;
                await Task.Run(() =>
                {
                    _sharedLiteDbService.Execute(db =>
                    {
                        try
                        {
                            var packageCollection = db.GetCollection<Package>("Package");
                            int packageCount = packageCollection.Count();
                            hasPackages = packageCount > 0;

                            _loggingService?.LogInformation($"[OnboardWizardViewModel] Found {packageCount} packages for client");
                        }
                        catch (Exception ex)
                        {
                            _loggingService?.LogError($"[OnboardWizardViewModel] Error checking packages: {ex.Message}", ex);
                            hasPackages = false;
                        }
                    });
                });
                return hasPackages;
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in CheckClientHasPackagesAsync: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the adapter list from the machine's network interfaces. It keeps Ethernet, Wi-Fi,
        /// Fast Ethernet and Gigabit Ethernet interfaces that have a non-empty physical address and
        /// are Up or Down. It formats each address as hex and drops empty and all-zero results. It
        /// sorts Ethernet first, then Wi-Fi, then others, then by name. If nothing remains, every
        /// non-loopback interface with an address is used instead, unsorted. Each entry gets a
        /// subscription that keeps one selection and sets SelectedInterface.
        /// </summary>
        private void LoadNetworkInterfaces()
        {
            try
            {
                _loggingService?.LogInformation("[OnboardWizardViewModel] Loading network interfaces...");

                // The query is deferred; it runs once, at ToList below, after NetworkInterfaces
                // has been cleared.
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n =>
                    {
                        // Include more interface types and be less restrictive
                        if (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                            n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
                            n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT ||
                            n.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx)
                        {
                            // Check if interface has a valid MAC address
                            var physicalAddress = n.GetPhysicalAddress();
                            if (physicalAddress != null && physicalAddress.GetAddressBytes().Length > 0)
                            {
                                // Allow interfaces that are up or down
                                return n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                       n.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                       (n.OperationalStatus == OperationalStatus.Up ||
                                        n.OperationalStatus == OperationalStatus.Down);
                            }
                        }
                        return false;
                    })
                    .Select(n =>
                    {
                        // Each byte becomes two upper-case hex digits with no separator, so bytes
                        // 0A 1B 2C 3D 4E 5F give "0A1B2C3D4E5F".
                        var macAddress = n.GetPhysicalAddress();
                        var formattedMac = string.Join("", macAddress.GetAddressBytes()
                            .Select(b => b.ToString("X2")));

                        var interfaceType = GetFriendlyInterfaceType(n.NetworkInterfaceType);
                        // Only Up counts as Connected, and Down shows as Disconnected. The
                        // friendly type and status are appended to Description, which the priority
                        // sort then reads.
                        var status = n.OperationalStatus == OperationalStatus.Up ? "Connected" : "Disconnected";

                        _loggingService?.LogInformation($"[OnboardWizardViewModel] Found interface: {n.Name} ({interfaceType}) - {formattedMac} - {status}");

                        return new NetworkInterfaceInfo
                        {
                            Name = n.Name,
                            Description = $"{n.Description} ({interfaceType} - {status})",
                            MacAddress = formattedMac
                        };
                    })
                    .Where(nic => !string.IsNullOrWhiteSpace(nic.MacAddress) && nic.MacAddress != "000000000000") // Filter valid MACs
                    .OrderBy(nic => GetInterfacePriority(nic.Description))
                    .ThenBy(nic => nic.Name);

                NetworkInterfaces.Clear();

                var interfaceList = interfaces.ToList();
                _loggingService?.LogInformation($"[OnboardWizardViewModel] Total valid interfaces found: {interfaceList.Count}");

                // If no interfaces found, add a fallback
                if (!interfaceList.Any())
                {
                    _loggingService?.LogInformation("[OnboardWizardViewModel] WARNING: No valid network interfaces found!");

                    // Try to get ANY network interface as fallback
                    var fallbackInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(n => new NetworkInterfaceInfo
                        {
                            Name = n.Name,
                            Description = $"{n.Description} ({n.NetworkInterfaceType} - {n.OperationalStatus})",
                            MacAddress = string.Join("", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")))
                        })
                        .Where(nic => !string.IsNullOrWhiteSpace(nic.MacAddress))
                        .ToList();

                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Fallback: Found {fallbackInterfaces.Count} total interfaces");
                    // Fallback entries keep the raw enum names in Description and are neither
                    // sorted nor filtered for an all-zero address.
                    interfaceList = fallbackInterfaces;
                }

                // IsSelected is set before the subscription is attached. WhenAnyValue emits the
                // current value on subscribe, so a pre-selected entry runs the handler at once.
                foreach (var nic in interfaceList)
                {
                    // Pre-select previously chosen interface
                    nic.IsSelected = SelectedInterface?.MacAddress == nic.MacAddress;

                    // Single selection logic - when one is selected, deselect all others
                    nic.WhenAnyValue(x => x.IsSelected)
                        .Where(selected => selected) // Only when selected becomes true
                        .Subscribe(_ =>
                        {
                            // Selecting an entry makes it SelectedInterface and clears IsSelected
                            // on all others. Clearing does not re-enter this handler, because the
                            // Where passes only true.
                            SelectedInterface = nic;
                            _loggingService?.LogInformation($"[OnboardWizardViewModel] Selected interface: {nic.Name} ({nic.MacAddress})");

                            // Deselect all other interfaces
                            foreach (var other in NetworkInterfaces)
                            {
                                if (other != nic)
                                {
                                    other.IsSelected = false;
                                }
                            }
                        });

                    // Added after its subscription exists. A handler that fires during this loop
                    // deselects only entries already in the collection.
                    NetworkInterfaces.Add(nic);
                }

                // Auto-select the first interface if none is selected
                if (!NetworkInterfaces.Any(n => n.IsSelected) && NetworkInterfaces.Any())
                {
                    // Setting IsSelected fires the subscription, which is what sets
                    // SelectedInterface. With an empty list nothing is selected, and step 3 cannot
                    // proceed.
                    NetworkInterfaces.First().IsSelected = true;
                    _loggingService?.LogInformation($"[OnboardWizardViewModel] Auto-selected first interface: {NetworkInterfaces.First().Name}");
                }
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error loading network interfaces: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Display names for the types the main filter admits. Both Fast Ethernet variants share
        /// one label, and any other type falls back to its enum name.
        /// </summary>
        private string GetFriendlyInterfaceType(NetworkInterfaceType type)
        {
            return type switch
            {
                NetworkInterfaceType.Ethernet => "Ethernet",
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                NetworkInterfaceType.GigabitEthernet => "Gigabit Ethernet",
                NetworkInterfaceType.FastEthernetT => "Fast Ethernet",
                NetworkInterfaceType.FastEthernetFx => "Fast Ethernet",
                _ => type.ToString()
            };
        }

        /// <summary>
        /// Sort key over the combined description. Because the friendly type is appended, every
        /// Ethernet variant contains "Ethernet" and gets 1, Wi-Fi gets 2 and anything else 3. The
        /// Ethernet test runs first, so a description containing both words ranks as 1.
        /// </summary>
        private int GetInterfacePriority(string description)
        {
            // Prioritize Ethernet over Wi-Fi
            if (description.Contains("Ethernet", StringComparison.OrdinalIgnoreCase))
                return 1;
            if (description.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) ||
                description.Contains("Wireless", StringComparison.OrdinalIgnoreCase))
                return 2;
            return 3;
        }

        private void GoToNextStep()
        {
            if (CurrentStep < TotalSteps)
            {
                // A message belongs to the step that set it; the review step shows only its own.
                ValidationMessage = string.Empty;
                CurrentStep++;
            }
        }

        private void GoToPreviousStep()
        {
            if (CurrentStep > 1)
            {
                CurrentStep--;
            }
        }

        private void OnAuthenticationSuccess()
        {
        }

        /// <summary>
        /// Closes the desktop window whose DataContext is this view model. Outside a classic
        /// desktop lifetime, or with no such window, it does nothing.
        /// </summary>
        private void CloseWizard()
        {
            try
            {
                if (Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var wizardWindow = desktop.Windows.FirstOrDefault(w => w.DataContext == this);
                    wizardWindow?.Close();
                }
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error closing wizard: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Opens a folder picker owned by the wizard window, starting at the current path when it
        /// exists. A cancelled dialog returns null or empty and leaves ModulePath unchanged. A
        /// chosen folder updates ModulePath, which re-evaluates Next and starts the throttled
        /// auto-scan.
        /// </summary>
        private async Task BrowseForModulePath()
        {
            try
            {
                if (Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    var wizardWindow = desktop.Windows.FirstOrDefault(w => w.DataContext == this);
                    if (wizardWindow != null)
                    {
                        var dialog = new Avalonia.Controls.OpenFolderDialog
                        {
                            Title = "Select Module Installation Directory"
                        };

                        // Set current path if it exists
                        if (!string.IsNullOrEmpty(ModulePath) && System.IO.Directory.Exists(ModulePath))
                        {
                            dialog.Directory = ModulePath;
                        }

                        var result = await dialog.ShowAsync(wizardWindow);
                        if (!string.IsNullOrEmpty(result))
                        {
                            ModulePath = result;
                            _loggingService?.LogInformation($"[OnboardWizardViewModel] Selected module path: {result}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingService?.LogError($"[OnboardWizardViewModel] Error in BrowseForModulePath: {ex.Message}", ex);
                ValidationMessage = $"Error opening folder browser: {ex.Message}";
                ValidationMessageBrush = Brushes.Red;
            }
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }

}
