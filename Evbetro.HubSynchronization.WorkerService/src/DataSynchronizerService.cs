/*
 * Runs a two-way sync between a local LiteDB store and a ScyllaDB keyspace. The local store is
 * reached through SharedLiteDbService and the cloud through the Cassandra driver. ExecuteAsync
 * runs SyncData once at start-up and then on a 12-hour timer. Each run reads the client and
 * machine ids from a password-protected config LiteDB and takes the last sync time from the cloud
 * machine record. It then pushes pending local change-log entries to the matching cloud tables and
 * pulls this machine's cloud log_sync entries into local collections. Last, it copies the pushed
 * entries into the cloud log, once for this machine and once for each other machine of the client,
 * and stamps the machine's sync time. The handlers share the _session field and the tasks list:
 * most open a session into _session, read, and queue an insert or update task, which the batch
 * loops await once five or more are queued and again at the end of each batch.
 */
using Cassandra;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using Evbetro.HubSynchronization.WorkerService.Services;
using Evbetro.HubSynchronization.WorkerService.Transform;
using Evbetro.HubSynchronization.WorkerService.Utility;
using LiteDB;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Area = Evbetro.HubSynchronization.LiteDbModel.Area;
using ConfigurationSettings = Evbetro.HubSynchronization.LiteDbModel.ConfigurationSettings;
using Speciality = Evbetro.HubSynchronization.LiteDbModel.Speciality;

namespace Evbetro.HubSynchronization.WorkerService
{
    /// <summary>
    /// Hosted as a BackgroundService: the host calls ExecuteAsync once, and every later run comes
    /// from the timer created there rather than from the host.
    /// </summary>
    public class DataSynchronizerService : BackgroundService
    {
        private readonly ILogger<DataSynchronizerService> _logger;
        private readonly SharedLiteDbService _sharedDbService;
        /// <summary>
        /// Holds the timer created in ExecuteAsync, so the service keeps a reference to it for as
        /// long as the service object lives.
        /// </summary>
        private Timer _timer;
        private TimeSpan _firstRunTime;
        /// <summary>
        /// Period of the timer and also its first delay; because the first run happens directly in
        /// ExecuteAsync, the second run starts one interval (12 hours) after the timer is created.
        /// </summary>
        private TimeSpan _interval;

        /// <summary>
        /// Number of log entries handed to one batch call; 2,500 pending entries are processed as
        /// batches of 1000, 1000 and 500.
        /// </summary>
        private const int BatchSize = 1000; // Batch size for processing
        /// <summary>
        /// Compared against the number of queued write tasks, not against batches: once five or
        /// more tasks are queued after an entry, the batch loop waits for all of them and empties
        /// the list.
        /// </summary>
        private const int MaxParallelBatches = 5; // Parallel tasks control
        /// <summary>
        /// Shared queue of write tasks created by the handlers; an async method starts running when
        /// it is called, so the queued tasks are already in progress and the batch loops only wait
        /// for them to finish.
        /// </summary>
        private List<Task> tasks;

        /// <summary>
        /// Opened at the start of each connected run from the configured path and password, and
        /// disposed in SyncData's finally block.
        /// </summary>
        private LiteDatabase _configLiteDb;
        private DatabaseSettings _databaseSettings;
        /// <summary>
        /// Current cloud session, reassigned by SyncData and by most handlers through OpenSession
        /// and disposed in their finally blocks, so which session it holds depends on the last
        /// handler that ran.
        /// </summary>
        private ISession _session;
        /// <summary>
        /// Starts empty; each run sets it from the config, then replaces it with the first pending
        /// entry's ClientID or, with no pending entries, the first local client record's id.
        /// </summary>
        private Guid _clientID = Guid.Empty;
        /// <summary>
        /// Taken from the config's selected machine; it filters both the local pending entries and
        /// the cloud log entries pulled for this machine.
        /// </summary>
        private string _machineID = "";
        /// <summary>
        /// Local-time cutoff for the run, taken from the cloud machine record or DateTime.MinValue
        /// when none exists; both log repositories and the cross-machine analytics queries filter
        /// by it.
        /// </summary>
        private DateTime _lastSyncDate;
        /// <summary>
        /// Full path of the synchronization log file, built from appPath in the constructor.
        /// </summary>
        private string _logPath;
        private LoggingService loggingService;
        /// <summary>
        /// Passed to ImageDownloader.Initialize before the pull phase of each run, so the image
        /// downloads in the pull handlers have it.
        /// </summary>
        private readonly string _storageConnectionString;
        /// <summary>
        /// Built fresh in each connected run; OpenSession depends on it, so it can only be called
        /// after SyncData has built the cluster.
        /// </summary>
        private ICluster _cluster;
        /// <summary>
        /// Keyed by "folderId_title_nodeType" strings; SetFolderOrder writes it and GetFolderOrder
        /// reads it, with 0 for a key that was never set.
        /// </summary>
        private readonly Dictionary<string, int> _folderOrders = new Dictionary<string, int>();

        /// <summary>
        /// Stores settings and dependencies only; no database or network connection is opened here,
        /// since the config database and the cluster are created at the start of each SyncData run.
        /// </summary>
        public DataSynchronizerService(ILogger<DataSynchronizerService> logger, DatabaseSettings dbSettings, string appPath, SharedLiteDbService sharedDbService, string storageConnectionString)
        {
            _logger = logger;

            // Initialize the shared database service
            _sharedDbService = sharedDbService;

            tasks = new List<Task>();
            _firstRunTime = DateTime.Now.TimeOfDay;
            _interval = TimeSpan.FromHours(12);
            _databaseSettings = dbSettings;
            // The relative part uses forward slashes; with appPath "C:\app" the file ends up at
            // C:\app\logs/synchronization/synchronization_log.txt, which Windows accepts as the
            // same folder path.
            _logPath = Path.Combine(appPath, "logs/synchronization/synchronization_log.txt");
            loggingService = new LoggingService(_logPath);
            _storageConnectionString = storageConnectionString;
        }

        /// <summary>
        /// Each call asks the cluster for a new session bound to the configured keyspace; the
        /// caller owns the returned session and disposes it, either directly or through _session's
        /// finally blocks.
        /// </summary>
        private ISession OpenSession()
        {
            return _cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);
        }

        /// <summary>
        /// Dispatches each pending local entry by its local table name; a name not listed falls
        /// through without any handler, so that entry is left as it is. A "User" entry runs the
        /// users handler and then the client-users handler, so one entry can queue two tasks.
        /// </summary>
        private async Task ProcessBatchAsync(List<SyncActivityLog> syncActivityLog)
        {
            foreach (var syncLogItem in syncActivityLog)
            {
                switch (syncLogItem.TableName)
                {
                    case "User":
                        await ProcessUserLiteToScylla(syncLogItem);
                        await ProcessClientUsersLiteToScylla(syncLogItem);
                        break;
                    case "PracticalActivityLog":
                        await ProcessPracticalActivityLogLiteToScylla(syncLogItem);
                        break;
                    case "UserActivityLog":
                        await ProcessUserActivityLogLiteToScylla(syncLogItem);
                        break;
                    case "Client":
                        await ProcessClientLiteToScylla(syncLogItem);
                        break;
                    case "VRAnalytics":
                        await ProcessVRAnalyticsLiteToScylla(syncLogItem);
                        break;
                }
                // After each entry the queue is checked: for example, four entries that each queue
                // one task leave four tasks, and a fifth entry brings the count to five and
                // triggers the wait and clear.
                if (tasks.Count >= MaxParallelBatches)
                {
                    await Task.WhenAll(tasks);
                    tasks.Clear();
                }
            }
            // Waits for whatever is left in the batch; the list is not cleared here, so finished
            // tasks stay in it until a later threshold check clears them, and awaiting a finished
            // task again returns at once.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Runs one sync to completion first, then starts the timer, whose first tick comes one
        /// _interval later and repeats every _interval after that.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await SyncData();
            // The timer calls the lambda on a thread-pool thread each period; SyncData catches its
            // own exceptions, so a failed run is logged rather than thrown into the timer.
            _timer = new Timer(async _ => { await SyncData(); }, null, _interval, _interval);
            await Task.CompletedTask;
        }

        /// <summary>
        /// One full run. The steps depend on each other in order: the config ids come first, the
        /// machine record sets _lastSyncDate for both directions, the push runs before the pull,
        /// and the cross-machine log copy uses the same collection the push processed. Any
        /// exception ends the run in the catch, and the finally disposes the config database and
        /// whatever session _session holds at that point.
        /// </summary>
        public async Task SyncData()
        {
            try
            {
                // With no connectivity, only the "No Internet Connection" message is written and
                // no database is opened in this run.
                if (await IsInternetAvailableAsync())
                {
                    loggingService.LogMessage(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, $"Synchronization Started");

                    // LiteDB connection string with the config database's file name and password,
                    // both from the settings.
                    ConnectionString config = new ConnectionString
                    {
                        Filename = _databaseSettings.LiteDb.ConfigDBPath,
                        Password = _databaseSettings.LiteDb.ConfigDBPassword
                    };
                    _configLiteDb = new LiteDatabase(config);

                    // The consistency name from the settings is parsed into the driver's enum, so
                    // "Quorum" becomes ConsistencyLevel.Quorum and an unknown name makes
                    // Enum.Parse throw, ending the run in the catch. Connects time out after 60 s
                    // and reads after 30 s, reconnect delays grow from 1 s up to 10 s, each local
                    // host gets 2 to 8 connections, and a heartbeat is sent every 30 s.
                    _cluster = Cluster.Builder()
                    .AddContactPoint(_databaseSettings.ScyllaDb.ContactPoint)
                    .WithPort(_databaseSettings.ScyllaDb.Port)
                    .WithCredentials(_databaseSettings.ScyllaDb.UserName, _databaseSettings.ScyllaDb.Password)
                    .WithQueryOptions(new QueryOptions()
                    .SetConsistencyLevel(Enum.Parse<ConsistencyLevel>(_databaseSettings.ScyllaDb.Consistency)))
                    .WithSocketOptions(new SocketOptions()
                    .SetKeepAlive(true)
                    .SetTcpNoDelay(true)
                    .SetConnectTimeoutMillis(60000)
                    .SetReadTimeoutMillis(30000))
                    .WithReconnectionPolicy(new ExponentialReconnectionPolicy(1000, 10000))
                    .WithPoolingOptions(new PoolingOptions()
                    .SetCoreConnectionsPerHost(HostDistance.Local, 2)
                    .SetMaxConnectionsPerHost(HostDistance.Local, 8)
                    .SetHeartBeatInterval(30000))
                    .Build();

                    // First session of the run, used for the machine-record lookup and held in
                    // _session until a push handler replaces it.
                    _session = _cluster.Connect(_databaseSettings.ScyllaDb.Keyspace);

                    ConfigurationSettingsLiteDBRepo configurationSettingsLiteDBRepo = new ConfigurationSettingsLiteDBRepo(_configLiteDb);
                    // Only the first config record is used; an empty config makes the [0] index
                    // throw, and a ClientID that is not a GUID makes Guid.Parse throw, both ending
                    // the run in the catch.
                    List<ConfigurationSettings> configurationSettingsData = (List<ConfigurationSettings>)configurationSettingsLiteDBRepo.GetAll().ToList();
                    _machineID = configurationSettingsData[0].SelectedMachine.MachineID;
                    _clientID = Guid.Parse(configurationSettingsData[0].ClientID);

                    ClientMachinesScyllaDBRepo clientMachinesScyllaRepo = new ClientMachinesScyllaDBRepo(_session);
                    // Looks up the cloud machine record by client id string and machine id; its
                    // LastSyncedOn decides which entries count as new in this run.
                    ClientMachines clientMachines = clientMachinesScyllaRepo.GetObjectByMachineID(_clientID.ToString(), _machineID);
                    if (clientMachines == null)
                    {
                        loggingService.LogMessage(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, $"ClientMachines not found for ClientID: {_clientID}, MachineID: {_machineID}. Using default sync date.");
                        // No machine record means no earlier sync time, so the smallest DateTime
                        // is used as the cutoff.
                        _lastSyncDate = DateTime.MinValue;
                    }
                    else
                    {
                        // The cloud time is marked as UTC and converted to this machine's zone; on
                        // a UTC+2 machine, 10:00 UTC becomes 12:00 local.
                        _lastSyncDate = DateTime.SpecifyKind(clientMachines.LastSyncedOn, DateTimeKind.Utc).ToLocalTime();
                    }

                    loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "Local to Cloud Sync");

                    // The repository's filter properties (client, machine, cutoff) are set before
                    // GetAll, inside the shared service's callback, so the query runs against the
                    // shared local database.
                    List<SyncActivityLog> collection = await _sharedDbService.ExecuteAsync(db =>
                    {
                        SyncLiteDBRepository _syncLiteDbLocalRepositoryByClientID = new SyncLiteDBRepository(db);
                        _syncLiteDbLocalRepositoryByClientID.ClientID = _clientID.ToString();
                        _syncLiteDbLocalRepositoryByClientID.MachineID = _machineID.ToString();
                        _syncLiteDbLocalRepositoryByClientID.LastSyncedOn = _lastSyncDate;
                        return _syncLiteDbLocalRepositoryByClientID.GetAll().ToList();
                    });

                    // The client id from the config is replaced here; with no pending entries the
                    // first local client record supplies it, and an empty local client collection
                    // makes First throw, ending the run in the catch.
                    if (collection.Count > 0)
                    {
                        _clientID = collection.First().ClientID;
                    }
                    else
                    {
                        _clientID = await _sharedDbService.ExecuteAsync(db =>
                        {
                            IRepository<LiteDbModel.Client> clientLiteDBLocalRepository = new ClientLiteDBRepo(db);
                            return Guid.Parse(clientLiteDBLocalRepository.GetAll().First().ClientID);
                        });
                    }

                    // Batching loop over the pending list; 2,300 entries give passes with Skip 0,
                    // 1000 and 2000, and processed reaches 2,300 after the third pass of 300.
                    int totalRecords = collection.Count();
                    int processed = 0;
                    while (processed < totalRecords)
                    {
                        // Skip and Take re-walk the list from the start on each pass, and the
                        // batch is copied into its own list before being processed.
                        var currentBatch = collection.AsQueryable().Skip(processed).Take(BatchSize).ToList();
                        await ProcessBatchAsync(currentBatch);
                        // Advancing by the batch's actual count rather than BatchSize makes the
                        // last, shorter batch end the loop exactly.
                        processed += currentBatch.Count;
                    }

                    loggingService.LogMessage(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, "Cloud to Local Sync");

                    // The push handlers dispose the session they left in _session, so the pull
                    // reads through a new one.
                    _session = OpenSession();
                    // Pull filter: cloud log entries for this client and machine, bounded by the
                    // same cutoff the push used.
                    var _syncScyllaDBLocalRepositoryByClientID = new SyncScyllaDBRepo(_session);
                    _syncScyllaDBLocalRepositoryByClientID.LastSyncedOn = _lastSyncDate;
                    _syncScyllaDBLocalRepositoryByClientID.ClientID = _clientID;
                    _syncScyllaDBLocalRepositoryByClientID.MachineID = _machineID;

                    // Set up before any pull handler runs, because the client, module and package
                    // handlers call DownloadImagesAsync.
                    ImageDownloader.Initialize(_storageConnectionString);

                    // Sorted by CreatedOn so older cloud changes are applied before newer ones;
                    // the loop below sorts again by the same key, and since OrderBy is stable the
                    // batches keep this order.
                    List<LogSync> syncActivityLog = _syncScyllaDBLocalRepositoryByClientID.GetAll().OrderBy(x => x.CreatedOn).ToList();

                    int totalRecordsScylla = syncActivityLog.Count;
                    int processedScylla = 0;
                    while (processedScylla < totalRecordsScylla)
                    {
                        var currentBatch = syncActivityLog.AsQueryable()
                                                  .OrderBy(x => x.CreatedOn)
                                                  .Skip(processedScylla)
                                                  .Take(BatchSize)
                                                  .ToList();
                        await ProcessBatchScyllaToLiteAsync(currentBatch);
                        processedScylla += currentBatch.Count;
                    }

                    loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "Cross Machine Analytics Sync [Client ID : " + _clientID.ToString() + "]");
                    // Runs after the pull, over the same list the push processed, so only entries
                    // whose Status the push set to "S" are copied to the cloud log.
                    await SyncActivityLogLiteToScylla(collection);

                    // Records this run's completion time on the cloud machine record, which the
                    // next run reads back as its cutoff.
                    clientMachines.LastSyncedOn = DateTime.Now;
                    clientMachinesScyllaRepo.Update(clientMachines);

                    loggingService.LogMessage(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, $"Synchronization Completed");
                }
                else
                {
                    loggingService.LogMessage(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, "No Internet Connection");
                }
            }
            catch (Exception ex)
            {
                // No single entry applies at this level, so the error is logged against an empty
                // GUID.
                loggingService.LogError(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName, Guid.Empty, ex);
            }
            finally
            {
                // The null-conditional calls let the finally run even when the run failed before
                // the database or the session was created.
                _configLiteDb?.Dispose();
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Pushes one local user: reads the local user and the cloud users row by the entry's
        /// EntityID, builds the cloud row from the local user and the change list, and queues an
        /// insert when the cloud row is missing or an update when it exists. A failure before
        /// queuing is logged against the entry's id and no write task is queued for it.
        /// </summary>
        private async Task ProcessUserLiteToScylla(SyncActivityLog syncActivityLog)
        {
            try
            {
                _session = OpenSession();

                User userData = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    return userLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                IRepository<Users> _userScyllaDBLocalRepository = new UserScyllaDBRepository(_session);
                Users usersScyllaData = _userScyllaDBLocalRepository.GetObject(syncActivityLog.EntityID);

                // The transformer receives the shared service and the open session, so it can read
                // both stores while building the cloud row.
                IDataTransformer<User, Users> transformer = new UserLiteToScyllaTransformer(_sharedDbService, _session);
                Users users = transformer.Transform(userData, syncActivityLog.ModifiedChanges);

                if (usersScyllaData == null)
                {
                    tasks.Add(InsertUserItemAsync(users, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateUserItemAsync(users, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Has no await before the cloud insert, so the insert runs during the handler's own call,
        /// while the handler's session is still in _session; only the local log update can finish
        /// after the handler returns. The cloud write comes first, so a failed insert skips the log
        /// update.
        /// </summary>
        private async Task InsertUserItemAsync(Users users, SyncActivityLog syncLogItem)
        {
            try
            {
                IRepository<Users> _userScyllaDBLocalRepository = new UserScyllaDBRepository(_session);
                _userScyllaDBLocalRepository.Insert(users);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Same order as the insert path: the cloud update runs during the handler's call, and the
        /// local log entry is updated only if that write did not throw.
        /// </summary>
        private async Task UpdateUserItemAsync(Users users, SyncActivityLog syncLogItem)
        {
            try
            {
                IRepository<Users> _userScyllaDBLocalRepository = new UserScyllaDBRepository(_session);
                _userScyllaDBLocalRepository.Update(users);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Pushes the client-users row for a local user: the cloud row is looked up by the user's
        /// UserId rather than the entry's EntityID. A missing local user makes user.UserId throw,
        /// which is caught and logged against the entry.
        /// </summary>
        private async Task ProcessClientUsersLiteToScylla(SyncActivityLog syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                User user = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    return userLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                IRepository<ClientUsers> _clientUsersScyllaDBLocalRepository = new ClientUsersScyllaDBRepo(_session);
                ClientUsers clientUsersScyllaData = _clientUsersScyllaDBLocalRepository.GetObject(user.UserId);
                // Unlike the users transformer, this one receives only the session, not the shared
                // service.
                IDataTransformer<User, ClientUsers> transformer = new ClientUsersLiteToScylla(_session);
                ClientUsers clientUsers = transformer.Transform(user, syncActivityLog.ModifiedChanges);
                if (clientUsersScyllaData == null)
                {
                    tasks.Add(InsertClientUsersItemAsync(clientUsers, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateClientUsersItemAsync(clientUsers, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion while the handler's session is still open
        /// and returns a finished task. The local log entry is not updated here; for a "User" entry
        /// that update comes from the users-table task.
        /// </summary>
        private async Task InsertClientUsersItemAsync(ClientUsers clientUsers, SyncActivityLog syncLogItem)
        {
            try
            {
                IRepository<ClientUsers> _clientUsersScyllaDBLocalRepository = new ClientUsersScyllaDBRepo(_session);
                _clientUsersScyllaDBLocalRepository.Insert(clientUsers);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Also runs to completion when called, inside the handler's try block, and leaves the
        /// local log entry to the users-table task.
        /// </summary>
        private async Task UpdateClientUsersItemAsync(ClientUsers clientUsers, SyncActivityLog syncLogItem)
        {
            try
            {
                IRepository<ClientUsers> _clientUsersScyllaDBLocalRepository = new ClientUsersScyllaDBRepo(_session);
                _clientUsersScyllaDBLocalRepository.Update(clientUsers);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Pushes a practical activity log: the cloud row is checked and the transform done on the
        /// handler's session, which is disposed before the write is queued, so the queued write
        /// opens its own session.
        /// </summary>
        private async Task ProcessPracticalActivityLogLiteToScylla(SyncActivityLog syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                PracticalActivityLog practicalActivityLog = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<PracticalActivityLog> practicalActivityLogLiteDbRepository = new PracticalActivityLogLiteDBRepo(db);
                    return practicalActivityLogLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                IRepository<PracticalLog> _practicalActivityLogScyllaDBLocalRepository = new PracticalActivityLogScyllaDBRepo(_session);
                PracticalLog practicalActivityLogScyllaData = _practicalActivityLogScyllaDBLocalRepository.GetObject(syncActivityLog.EntityID);

                IDataTransformer<PracticalActivityLog, PracticalLog> transformer = new PracticalActivityLogLiteToScylla(_sharedDbService, _session);
                PracticalLog practicalActivityLogScyllaInputData = transformer.Transform(practicalActivityLog, syncActivityLog.ModifiedChanges);
                _session.Dispose();
                if (practicalActivityLogScyllaData == null)
                {
                    tasks.Add(InsertPracticalActivityLogItemAsync(practicalActivityLogScyllaInputData, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdatePracticalActivityLogItemAsync(practicalActivityLogScyllaInputData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Opens its own session for the whole write, because the handler disposed its session
        /// before queuing this task. The cloud insert comes before the local log update, so a
        /// failed insert leaves the entry unrecorded.
        /// </summary>
        private async Task InsertPracticalActivityLogItemAsync(PracticalLog practicalActivityLog, SyncActivityLog syncLogItem)
        {
            try
            {
                ISession session = OpenSession();
                IRepository<PracticalLog> _practicalActivityLogScyllaDBLocalRepository = new PracticalActivityLogScyllaDBRepo(session);
                _practicalActivityLogScyllaDBLocalRepository.Insert(practicalActivityLog);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Same as the insert path but with Update on the cloud row; it also opens its own session
        /// and records the local entry only after the cloud write.
        /// </summary>
        private async Task UpdatePracticalActivityLogItemAsync(PracticalLog practicalActivityLog, SyncActivityLog syncLogItem)
        {
            try
            {
                ISession session = OpenSession();
                IRepository<PracticalLog> _practicalActivityLogScyllaDBLocalRepository = new PracticalActivityLogScyllaDBRepo(session);
                _practicalActivityLogScyllaDBLocalRepository.Update(practicalActivityLog);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Pushes a user activity log with the same read, transform and dispose-before-queue
        /// sequence as the practical log handler.
        /// </summary>
        private async Task ProcessUserActivityLogLiteToScylla(SyncActivityLog syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                UserActivityLog userActivityLog = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<UserActivityLog> userActivityLogLiteDbRepository = new UserActivityLogLiteDBRepo(db);
                    return userActivityLogLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });
                IRepository<UserLog> _userActivityLogScyllaDBLocalRepository = new UserActivityLogScyllaDBRepo(_session);
                UserLog userActivityLogScyllaData = _userActivityLogScyllaDBLocalRepository.GetObject(syncActivityLog.EntityID);

                IDataTransformer<UserActivityLog, UserLog> transformer = new UserActivityLogLiteToScylla(_sharedDbService, _session);
                UserLog userActivityLogScyllaInputData = transformer.Transform(userActivityLog, syncActivityLog.ModifiedChanges);
                _session?.Dispose();
                if (userActivityLogScyllaData == null)
                {
                    tasks.Add(InsertUserActivityLogItemAsync(userActivityLogScyllaInputData, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateUserActivityLogItemAsync(userActivityLogScyllaInputData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }
        /// <summary>
        /// Opens its own session for the cloud insert and disposes it after the local log update.
        /// </summary>
        private async Task InsertUserActivityLogItemAsync(UserLog userActivityLog, SyncActivityLog syncLogItem)
        {
            try
            {
                ISession session = OpenSession();
                IRepository<UserLog> _userActivityLogScyllaDBLocalRepository = new UserActivityLogScyllaDBRepo(session);
                _userActivityLogScyllaDBLocalRepository.Insert(userActivityLog);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Update counterpart of the insert above, with the same session ownership and order.
        /// </summary>
        private async Task UpdateUserActivityLogItemAsync(UserLog userActivityLog, SyncActivityLog syncLogItem)
        {
            try
            {
                ISession session = OpenSession();
                IRepository<UserLog> _userActivityLogScyllaDBLocalRepository = new UserActivityLogScyllaDBRepo(session);
                _userActivityLogScyllaDBLocalRepository.Update(userActivityLog);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Pushes a local client record; the transformer here receives only the shared service, and
        /// the session is used just for the existence check before it is disposed.
        /// </summary>
        private async Task ProcessClientLiteToScylla(SyncActivityLog syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                LiteDbModel.Client client = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<LiteDbModel.Client> clientLiteDbRepository = new ClientLiteDBRepo(db);
                    return clientLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                IRepository<Clients> _clientScyllaDBLocalRepository = new ClientScyllaDBRepo(_session);
                Clients clientScyllaData = _clientScyllaDBLocalRepository.GetObject(syncActivityLog.EntityID);

                IDataTransformer<LiteDbModel.Client, Clients> transformer = new ClientLiteToScylla(_sharedDbService);
                Clients clients = transformer.Transform(client, syncActivityLog.ModifiedChanges);
                _session?.Dispose();
                if (clientScyllaData == null)
                {
                    tasks.Add(InsertClientItemAsync(clients, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateClientItemAsync(clients, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Opens its own session, because the calling handler has disposed its one by then.
        /// </summary>
        private async Task InsertClientItemAsync(Clients clients, SyncActivityLog syncLogItem)
        {
            // Writes the cloud client row first and then updates the local log entry; if the
            // insert throws, the catch logs it and the entry is not updated.
            try
            {
                ISession session = OpenSession();
                IRepository<Clients> _clientScyllaDBLocalRepository = new ClientScyllaDBRepo(session);
                _clientScyllaDBLocalRepository.Insert(clients);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Update counterpart of InsertClientItemAsync, with the same write-then-record order.
        /// </summary>
        private async Task UpdateClientItemAsync(Clients clients, SyncActivityLog syncLogItem)
        {
            try
            {
                // The handler disposed its session before queuing this write, so it opens its own.
                ISession session = OpenSession();
                IRepository<Clients> _clientScyllaDBLocalRepository = new ClientScyllaDBRepo(session);
                _clientScyllaDBLocalRepository.Update(clients);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Pushes one analytics record; the queued insert or update opens its own session.
        /// </summary>
        private async Task ProcessVRAnalyticsLiteToScylla(SyncActivityLog syncActivityLog)
        {
            // The cloud lookup and the transform both use the handler's session, so the Dispose
            // call comes only after Transform returns.
            try
            {
                _session = OpenSession();
                VRAnalytics vrAnalytics = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<VRAnalytics> vrAnalyticsLiteDbRepository = new VRAnalyticsLiteDBRepo(db);
                    return vrAnalyticsLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });
                IRepository<UnityLog> _vrAnalyticsScyllaDBLocalRepository = new VRAnalyticsScyllaDBRepo(_session);
                UnityLog vrAnalyticsScyllaData = _vrAnalyticsScyllaDBLocalRepository.GetObject(syncActivityLog.EntityID);

                IDataTransformer<VRAnalytics, UnityLog> transformer = new VRAnalyticsLiteToScylla(_session);
                UnityLog vrAnalyticsScyllaInputData = transformer.Transform(vrAnalytics, syncActivityLog.ModifiedChanges);
                _session?.Dispose();
                if (vrAnalyticsScyllaData == null)
                {
                    tasks.Add(InsertVRAnalyticsItemAsync(vrAnalyticsScyllaInputData, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateVRAnalyticsItemAsync(vrAnalyticsScyllaInputData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.SyncActivityLogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Opens its own session, inserts the cloud analytics row, updates the local log entry,
        /// then disposes the session.
        /// </summary>
        private async Task InsertVRAnalyticsItemAsync(UnityLog vrAnalytics, SyncActivityLog syncLogItem)
        {
            try
            {
                ISession session = OpenSession();
                IRepository<UnityLog> _vrAnalyticsScyllaDBLocalRepository = new VRAnalyticsScyllaDBRepo(session);
                _vrAnalyticsScyllaDBLocalRepository.Insert(vrAnalytics);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Update counterpart of InsertVRAnalyticsItemAsync, with the same order.
        /// </summary>
        private async Task UpdateVRAnalyticsItemAsync(UnityLog vrAnalytics, SyncActivityLog syncLogItem)
        {
            try
            {
                // The handler disposed its session before queuing this write, so it opens its own.
                ISession session = OpenSession();
                IRepository<UnityLog> _vrAnalyticsScyllaDBLocalRepository = new VRAnalyticsScyllaDBRepo(session);
                _vrAnalyticsScyllaDBLocalRepository.Update(vrAnalytics);
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<SyncActivityLog> _syncLiteDbLocalRepository = new SyncLiteDBRepository(db);
                    _syncLiteDbLocalRepository.Update(syncLogItem);
                });
                session.Dispose();
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.SyncActivityLogID, ex);
            }
        }

        /// <summary>
        /// Copies each pushed entry into the cloud log: one row with the entry's own LogID and
        /// status for the machine it came from, plus one new row per other machine of the client
        /// with status "P", a new LogID and no SyncedOn. For a client with machines A, B and C and
        /// an entry from A, this gives one row for A and two "P" rows for B and C.
        /// </summary>
        private async Task SyncActivityLogLiteToScylla(List<SyncActivityLog> syncCollection)
        {
            try
            {
                _session = OpenSession();
                // Only entries pushed in this run (marked "S" by the push) are copied.
                foreach (SyncActivityLog item in syncCollection.Where(x => x.Status == "S"))
                {
                    LogSync syncLogItem = new LogSync
                    {
                        LogID = item.SyncActivityLogID,
                        ClientID = item.ClientID,
                        UserID = item.UserID,
                        EntityID = item.EntityID,
                        TableName = GetTableName(item.TableName),
                        MachineID = item.MachineID,
                        Status = item.Status,
                        ModifiedChanges = item.ModifiedChanges,
                        CreatedOn = item.CreatedOn ?? DateTime.Now,
                        LastTried = item.LastTried,
                        SyncedOn = DateTime.Now
                    };

                    // InsertLogSyncItemAsync has no await, so this insert runs immediately while
                    // the session opened at the top of this method is still in _session.
                    tasks.Add(InsertLogSyncItemAsync(syncLogItem));

                    await _sharedDbService.ExecuteAsync(db =>
                    {
                        ClientLiteDBRepo clientLiteRepo = new ClientLiteDBRepo(db);
                        LiteDbModel.Client client = clientLiteRepo.GetObject(_clientID.ToString());
                        // Other machines are found by comparing against the entry's own MachineID,
                        // using the local client record for _clientID; a missing record makes
                        // client.Machines throw, which ends the loop through the catch.
                        List<Machines> otherMachines = client.Machines.Where(m => m.MachineID != item.MachineID).ToList();
                        foreach (Machines machine in otherMachines)
                        {
                            LogSync ls = new LogSync
                            {
                                LogID = Guid.NewGuid(),
                                ClientID = item.ClientID,
                                UserID = item.UserID,
                                EntityID = item.EntityID,
                                TableName = GetTableName(item.TableName),
                                MachineID = machine.MachineID,
                                Status = "P",
                                ModifiedChanges = item.ModifiedChanges,
                                CreatedOn = item.CreatedOn ?? DateTime.Now,
                                SyncedOn = null,
                                LastTried = null
                            };
                            // Also runs immediately, inside the shared-service callback, using the
                            // same session.
                            tasks.Add(InsertLogSyncItemAsync(ls));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure here is not logged; the method returns after the finally disposes the
                // session, and the entries already inserted stay in the cloud log.
                return;
            }
            finally
            {
                _session.Dispose();
            }
        }

        /// <summary>
        /// Contains no await, so it runs synchronously when called and uses whatever session
        /// _session holds at that moment; a failed insert is logged against the log row's id.
        /// </summary>
        private async Task InsertLogSyncItemAsync(LogSync syncLogItem)
        {
            try
            {
                IRepository<LogSync> _syncScyllaDBLocalRepository = new SyncScyllaDBRepo(_session);
                _syncScyllaDBLocalRepository.Insert(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Dispatches cloud log entries by cloud table name; the two package names share one
        /// handler and the two module names share another, and any other name is passed over. The
        /// same five-task threshold as the push loop applies.
        /// </summary>
        private async Task ProcessBatchScyllaToLiteAsync(List<LogSync> syncActivityLog)
        {
            foreach (var syncLogItem in syncActivityLog)
            {
                switch (syncLogItem.TableName)
                {
                    case "clients":
                        await ProcessClientScyllaToLite(syncLogItem);
                        break;
                    case "users":
                        await ProcessUserScyllaToLite(syncLogItem);
                        break;
                    case "client_users":
                        await ProcessClientUserScyllaToLite(syncLogItem);
                        break;
                    case "area_speciality":
                        await ProcessAreasScyllaToLite(syncLogItem);
                        break;
                    case "client_packages":
                    case "package_practicals":
                        await ProcessPackagePracticalsScyllaToLite(syncLogItem);
                        break;
                    case "client_modules":
                    case "module_practicals":
                        await ProcessModulePracticalsScyllaToLite(syncLogItem);
                        break;
                    case "log_unity":
                        await ProcessLogUnityScyllaToLite(syncLogItem);
                        break;
                    case "log_users":
                        await ProcessLogUsersScyllaToLite(syncLogItem);
                        break;
                    case "log_practicals":
                        await ProcessLogPracticalsScyllaToLite(syncLogItem);
                        break;
                }
                if (tasks.Count >= MaxParallelBatches)
                {
                    await Task.WhenAll(tasks);
                    tasks.Clear();
                }
            }
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Pulls a client: reads the cloud row by EntityID, builds the local record with the change
        /// list, then checks the local store to choose between an insert and an update task.
        /// </summary>
        private async Task ProcessClientScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                IRepository<Clients> clientScyllaRepo = new ClientScyllaDBRepo(_session);
                Clients client = clientScyllaRepo.GetObject(syncActivityLog.EntityID);
                IDataTransformer<Clients, LiteDbModel.Client> transformer = new ClientScyllaToLite(_sharedDbService);
                LiteDbModel.Client clientData = transformer.Transform(client, syncActivityLog.ModifiedChanges);

                LiteDbModel.Client clientExists = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<LiteDbModel.Client> clientLiteDbRepository = new ClientLiteDBRepo(db);
                    return clientLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                if (clientExists == null)
                {
                    tasks.Add(InsertClientToLiteDbAsync(clientData, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateClientToLiteDbAsync(clientData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Inserts the local client, downloads its images, then marks the cloud log entry. The
        /// download has its own try, so a failed download is logged and the entry is still marked.
        /// </summary>
        private async Task InsertClientToLiteDbAsync(LiteDbModel.Client client, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<LiteDbModel.Client> clientLiteDbRepository = new ClientLiteDBRepo(db);
                    clientLiteDbRepository.Insert(client);
                });

                try
                {
                    // The three arguments are module id, package id and client id, judging by the
                    // other calls; only the client id is given here.
                    DownloadResults downloadResults = await ImageDownloader.DownloadImagesAsync(null, null, client.ClientID);
                }
                catch (Exception ex)
                {
                    loggingService.LogError("Client logo download failed", syncLogItem.LogID, ex);
                }

                // Opens its own session, because the handler has disposed its one by the time this
                // task runs.
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Updates the local client; images are downloaded again only when the change list contains
        /// a "Logo_Url" property, and a null change list skips that check.
        /// </summary>
        private async Task UpdateClientToLiteDbAsync(LiteDbModel.Client client, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<LiteDbModel.Client> clientLiteDbRepository = new ClientLiteDBRepo(db);
                    clientLiteDbRepository.Update(client);
                });

                if (syncLogItem.ModifiedChanges != null)
                {
                    if (syncLogItem.ModifiedChanges.Any(x => x.PropertyName == "Logo_Url"))
                    {
                        try
                        {
                            DownloadResults downloadResults = await ImageDownloader.DownloadImagesAsync(null, null, client.ClientID);
                        }
                        catch (Exception ex)
                        {
                            loggingService.LogError("Client logo download failed", syncLogItem.LogID, ex);
                        }
                    }
                }

                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Pulls a user: the transformer gets both the session and the shared service, and the
        /// local users collection decides whether an insert or an update task is queued.
        /// </summary>
        private async Task ProcessUserScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                IRepository<Users> usersScyllaRepo = new UserScyllaDBRepository(_session);
                Users user = usersScyllaRepo.GetObject(syncActivityLog.EntityID);
                IDataTransformer<Users, User> transformer = new UserScyllaToLite(_session, _sharedDbService);

                User userData = transformer.Transform(user, syncActivityLog.ModifiedChanges);

                User userExists = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    return userLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                if (userExists == null)
                {
                    tasks.Add(InsertUserToLiteDbAsync(userData, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateUserToLiteDbAsync(userData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Inserts the local user first, then marks the cloud log entry on its own session; a
        /// failed insert skips the marking, so the entry comes back in the next pull.
        /// </summary>
        private async Task InsertUserToLiteDbAsync(User user, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    userLiteDbRepository.Insert(user);
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Update counterpart of InsertUserToLiteDbAsync with the same order.
        /// </summary>
        private async Task UpdateUserToLiteDbAsync(User user, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    userLiteDbRepository.Update(user);
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Pulls a client_users row into the local users collection; the cloud row and the local
        /// user are both looked up by the entry's EntityID.
        /// </summary>
        private async Task ProcessClientUserScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                IRepository<ClientUsers> clientUsersScyllaRepo = new ClientUsersScyllaDBRepo(_session);
                ClientUsers clientUsers = clientUsersScyllaRepo.GetObject(syncActivityLog.EntityID);
                IDataTransformer<ClientUsers, User> transformer = new ClientUsersScyllaToLite(_sharedDbService);

                User userData = transformer.Transform(clientUsers, syncActivityLog.ModifiedChanges);

                User userExists = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    return userLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                if (userExists == null)
                {
                    tasks.Add(InsertClientUsersToLiteDbAsync(userData, syncActivityLog));
                }
                else
                {
                    tasks.Add(UpdateClientUsersToLiteDbAsync(userData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Same local-insert-then-mark order as the users pull, writing into the users collection.
        /// </summary>
        private async Task InsertClientUsersToLiteDbAsync(User user, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    userLiteDbRepository.Insert(user);
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Same as above but updating an existing local user.
        /// </summary>
        private async Task UpdateClientUsersToLiteDbAsync(User user, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<User> userLiteDbRepository = new UserLiteDBRepository(db);
                    userLiteDbRepository.Update(user);
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Pulls an analytics record. It only inserts: a record that already exists locally is not
        /// rewritten, and its log entry is left unmarked.
        /// </summary>
        private async Task ProcessLogUnityScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                IRepository<UnityLog> vrAnalyticsScyllaRepo = new VRAnalyticsScyllaDBRepo(_session);
                UnityLog vrAnalytics = vrAnalyticsScyllaRepo.GetObject(syncActivityLog.EntityID);

                // A missing cloud row returns early without an error log, so the entry stays
                // unmarked and is read again on the next pull.
                if (vrAnalytics == null) { return; }

                // Convert.ToInt32 gives 0 for a null PIN and throws on a non-numeric value, which
                // the catch logs. CreatedOn copies StartTime, and LocationData is always created,
                // with null fields when the cloud row has none.
                VRAnalytics vrAnalyticsData = new VRAnalytics
                {
                    VRAnalyticsLogID = vrAnalytics.LogID,
                    UserPin = Convert.ToInt32(vrAnalytics.UserPIN),
                    ModuleId = vrAnalytics.ModuleID,
                    PracticalId = vrAnalytics.PracticalID,
                    FpsDrop = vrAnalytics.FPSDrop,
                    DeviceModel = vrAnalytics.DeviceModel,
                    DeviceName = vrAnalytics.DeviceName,
                    VrDeviceModel = vrAnalytics.VRDeviceModel,
                    SessionDuration = vrAnalytics.SessionDuration,
                    EngagementTime = vrAnalytics.EngagementTime,
                    LocationData = new LiteDbModel.LocationData
                    {
                        Ip = vrAnalytics.LocationData?.IP,
                        City = vrAnalytics.LocationData?.City,
                        Loc = vrAnalytics.LocationData?.Loc
                    },
                    IsModuleCompleted = vrAnalytics.IsModuleCompleted,
                    TaskCompletionRate = vrAnalytics.TaskCompletionRate,
                    TaskSkipRate = vrAnalytics.TaskSkipRate,
                    ClientID = vrAnalytics.ClientID,
                    StartTime = vrAnalytics.StartTime,
                    EndTime = vrAnalytics.EndTime,
                    CreatedOn = vrAnalytics.StartTime
                };

                // Each cloud list is copied element by element into the new record's own list; a
                // null cloud list adds nothing.
                if (vrAnalytics.CrashReportData != null)
                {
                    foreach (ScyllaDbModel.CrashData item in vrAnalytics.CrashReportData)
                    {
                        vrAnalyticsData.CrashReportData.Add(new LiteDbModel.CrashData
                        {
                            LogType = item.LogType,
                            Message = item.Message,
                            SceneName = item.SceneName,
                            StackTrace = item.StackTrace,
                            Time = item.Time
                        });
                    }
                }

                if (vrAnalytics.AssessmentData != null)
                {
                    foreach (ScyllaDbModel.AssessmentData item in vrAnalytics.AssessmentData)
                    {
                        vrAnalyticsData.AssessmentData.Add(new LiteDbModel.AssessmentData
                        {
                            QuizName = item.QuizName,
                            ScorePercent = item.ScorePercent
                        });
                    }
                }

                if (vrAnalytics.TaskData != null)
                {
                    foreach (ScyllaDbModel.TaskData item in vrAnalytics.TaskData)
                    {
                        vrAnalyticsData.TaskData.Add(new LiteDbModel.TaskData
                        {
                            TaskName = item.TaskName,
                            TaskStatus = item.TaskStatus
                        });
                    }
                }

                // Existence is checked by the entry's EntityID, which is assumed to match the
                // record's id.
                VRAnalytics vrAnalyticsExists = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<VRAnalytics> vrAnalyticsLiteDbRepository = new VRAnalyticsLiteDBRepo(db);
                    return vrAnalyticsLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                // An insert task is queued only when no local record exists.
                if (vrAnalyticsExists == null)
                {
                    tasks.Add(InsertVRAnalyticsToLiteDbAsync(vrAnalyticsData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Inserts the local record, then marks the cloud log entry on its own session.
        /// </summary>
        private async Task InsertVRAnalyticsToLiteDbAsync(VRAnalytics vrAnalytics, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<VRAnalytics> vrAnalyticsLiteDbRepository = new VRAnalyticsLiteDBRepo(db);
                    vrAnalyticsLiteDbRepository.Insert(vrAnalytics);
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Pulls a user activity log and inserts it only when no local row has the entry's id.
        /// There is no null check, so a missing cloud row throws on userActivityLog.LogID and is
        /// logged against the entry.
        /// </summary>
        private async Task ProcessLogUsersScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                IRepository<UserLog> userActivityLogScyllaRepo = new UserActivityLogScyllaDBRepo(_session);
                UserLog userActivityLog = userActivityLogScyllaRepo.GetObject(syncActivityLog.EntityID);
                // The cloud ids are converted to strings for the local model; Convert.ToString
                // gives an empty string for null.
                UserActivityLog userActivityLogData = new UserActivityLog
                {
                    UserActivityLogID = userActivityLog.LogID,
                    ClientID = Convert.ToString(userActivityLog.ClientID),
                    UserID = Convert.ToString(userActivityLog.UserID),
                    Action = userActivityLog.Action,
                    MachineID = userActivityLog.MachineID,
                    ModuleID = Convert.ToString(userActivityLog.ModuleID),
                    CreatedOn = userActivityLog.CreatedOn
                };

                UserActivityLog userActivityLogExists = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<UserActivityLog> userActivityLogLiteDbRepository = new UserActivityLogLiteDBRepo(db);
                    return userActivityLogLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                if (userActivityLogExists == null)
                {
                    tasks.Add(InsertUserActivityLogToLiteDbAsync(userActivityLogData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
        }

        /// <summary>
        /// Local insert first, then marking the cloud entry on a separate session.
        /// </summary>
        private async Task InsertUserActivityLogToLiteDbAsync(UserActivityLog userActivityLog, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<UserActivityLog> userActivityLogLiteDbRepository = new UserActivityLogLiteDBRepo(db);
                    userActivityLogLiteDbRepository.Insert(userActivityLog);
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Pulls a practical activity log with the same insert-only rule as the user activity log
        /// handler.
        /// </summary>
        private async Task ProcessLogPracticalsScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                _session = OpenSession();
                IRepository<PracticalLog> practicalActivityLogScyllaRepo = new PracticalActivityLogScyllaDBRepo(_session);
                PracticalLog practicalActivityLog = practicalActivityLogScyllaRepo.GetObject(syncActivityLog.EntityID);
                PracticalActivityLog practicalActivityLogData = new PracticalActivityLog
                {
                    LogId = practicalActivityLog.LogID,
                    LoggedInUser = Convert.ToString(practicalActivityLog.LoggedInUser),
                    PracticalUser = practicalActivityLog.PracticalUser,
                    PracticalID = Convert.ToString(practicalActivityLog.PracticalID),
                    PackageID = Convert.ToString(practicalActivityLog.PackageID),
                    ClientID = Convert.ToString(practicalActivityLog.ClientID),
                    ModuleID = Convert.ToString(practicalActivityLog.ModuleID),
                    MachineID = practicalActivityLog.MachineID,
                    StartTime = practicalActivityLog.StartTime,
                    EndTime = practicalActivityLog.EndTime,
                    CreatedOn = practicalActivityLog.CreatedOn
                };

                PracticalActivityLog practicalActivityLogExists = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<PracticalActivityLog> practicalActivityLogLiteDbRepository = new PracticalActivityLogLiteDBRepo(db);
                    return practicalActivityLogLiteDbRepository.GetObject(syncActivityLog.EntityID);
                });

                if (practicalActivityLogExists == null)
                {
                    tasks.Add(InsertPracticalActivityLogToLiteDbAsync(practicalActivityLogData, syncActivityLog));
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
        }

        /// <summary>
        /// Inserts the local row, then marks the cloud log entry.
        /// </summary>
        private async Task InsertPracticalActivityLogToLiteDbAsync(PracticalActivityLog practicalActivityLog, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<PracticalActivityLog> practicalActivityLogLiteDbRepository = new PracticalActivityLogLiteDBRepo(db);
                    practicalActivityLogLiteDbRepository.Insert(practicalActivityLog);
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Pulls an area with its specialities. The EntityID is either "area" or "area~speciality";
        /// "A1~S7" gives areaID "A1" and specialityID "S7". A change list containing IsDeleted
        /// deletes the area or the speciality locally and returns; otherwise the area is inserted
        /// or updated.
        /// </summary>
        private async Task ProcessAreasScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                string? areaID, specialityID = null;
                _session = OpenSession();

                if (syncActivityLog.EntityID.Contains('~'))
                {
                    areaID = syncActivityLog.EntityID.Split('~')[0];
                    specialityID = syncActivityLog.EntityID.Split('~')[1];
                }
                else
                {
                    areaID = syncActivityLog.EntityID;
                }

                IRepository<AreaSpeciality> areaScyllaRepo = new AreaSpecialityScyllaDBRepo(_session);
                // The cloud area row is looked up by the area part only.
                AreaSpeciality area = areaScyllaRepo.GetObject(areaID);

                if (syncActivityLog.ModifiedChanges != null && syncActivityLog.ModifiedChanges.Count > 0)
                {
                    // The delete path is awaited here directly rather than queued, and the return
                    // skips the insert and update logic; when the area is not present locally,
                    // nothing is deleted and the entry is not marked.
                    if (syncActivityLog.ModifiedChanges.Any(x => x.PropertyName == "IsDeleted"))
                    {
                        Area area1 = await _sharedDbService.ExecuteAsync(db =>
                        {
                            IRepository<Area> areaLiteDbRepository = new AreaLiteDBRepo(db);
                            return areaLiteDbRepository.GetObject(areaID);
                        });
                        if (area1 != null)
                        {
                            await DeleteAreasFromLiteDbAsync(area1, syncActivityLog);
                        }
                        return;
                    }
                }

                // With no cloud row and no delete request there is nothing to copy, so this is
                // logged as an error and the entry is left unmarked.
                if (area == null)
                {
                    loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, new Exception($"AreaSpeciality not found for AreaID: {areaID}"));
                    return;
                }

                IDataTransformer<AreaSpeciality, Area> transformer = new AreasScyllaToLite(_sharedDbService);
                Area areaData = transformer.Transform(area, syncActivityLog.ModifiedChanges);

                Area areaExists = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Area> areaLiteDbRepository = new AreaLiteDBRepo(db);
                    return areaLiteDbRepository.GetObject(areaID);
                });

                // A null transform result means neither an insert nor an update task is queued.
                if (areaData != null)
                {
                    if (areaExists == null)
                    {
                        tasks.Add(InsertAreasToLiteDbAsync(areaData, syncActivityLog));
                    }
                    else
                    {
                        tasks.Add(UpdateAreasToLiteDbAsync(areaData, syncActivityLog));
                    }
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }


        /// <summary>
        /// Inserts a new local area together with its specialities, which are rebuilt from the
        /// cloud rows for that area: each speciality is inserted into its own collection and also
        /// attached to the area before the area is inserted.
        /// </summary>
        private async Task InsertAreasToLiteDbAsync(Area area, LogSync syncLogItem)
        {
            try
            {

                if (area == null)
                {
                    return;
                }

                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Area> areaLiteDbRepository = new AreaLiteDBRepo(db);
                    IRepository<Speciality> specialityLiteDbRepository = new SpecialityLiteDBRepo(db);

                    // The area's speciality list is replaced rather than merged, so only the
                    // specialities read from the cloud here end up on it.
                    area.Speciality = new System.Collections.Generic.List<Speciality>();
                    // Insert speciality
                    var _areaSpecialityScyllaDBRepo = new AreaSpecialityScyllaDBRepo(_session);
                    // Looks up by the area's own id, not the entity id, which may be "area~speciality".
                    var specialitiesData = _areaSpecialityScyllaDBRepo.GetAllByArea(area.AreaID).ToList();
                    foreach (var specialityItem in specialitiesData)
                    {
                        var speciality = new Speciality()
                        {
                            SpecialityID = specialityItem.SpecialityID.ToString(),
                            Title = specialityItem.SpecialityName,
                            IsDeleted = false
                        };
                        specialityLiteDbRepository.Insert(speciality);
                        area.Speciality.Add(speciality);
                    }
                    areaLiteDbRepository.Insert(area);
                });
                // The cloud log entry is marked on a new session stored in _session.
                _session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(_session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Updates the area, then applies the "SpecialityName" changes: a speciality missing
        /// locally is inserted, and one present on the area's list is given the new title and
        /// un-deleted. Other property names in the change list are ignored in the loop.
        /// </summary>
        private async Task UpdateAreasToLiteDbAsync(Area area, LogSync syncLogItem)
        {
            try
            {
                if (area == null)
                {
                    return;
                }

                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Area> areaLiteDbRepository = new AreaLiteDBRepo(db);
                    areaLiteDbRepository.Update(area);
                    string? areaID;
                    if (syncLogItem.EntityID.Contains('~'))
                    {
                        areaID = syncLogItem.EntityID.Split('~')[0];
                    }
                    else
                    {
                        areaID = syncLogItem.EntityID;
                    }
                    Area existingArea = areaLiteDbRepository.GetObject(areaID);

                    IRepository<Speciality> specialityLiteDbRepository = new SpecialityLiteDBRepo(db);
                    // Insert or update speciality
                    List<Speciality> existingSpecialities = specialityLiteDbRepository.GetAll().ToList();
                    // Each change's NewValue can carry a "~" prefix; "X~Cardio" becomes "Cardio",
                    // and a value without "~" is used as is.
                    var modifiedChanges = syncLogItem.ModifiedChanges;
                    foreach (ModifiedChanges propertyItem in modifiedChanges)
                    {
                        // The id being changed is the speciality part of the EntityID, so "A1~S7"
                        // gives "S7"; an EntityID without "~" is used whole.
                        string idToFilter = syncLogItem.EntityID.Contains('~') && syncLogItem.EntityID.Split('~').Length > 1
                            ? syncLogItem.EntityID.Split('~')[1]
                            : syncLogItem.EntityID;

                        string value = propertyItem.NewValue.Contains("~")
                            ? propertyItem.NewValue.Split("~")[1]
                            : propertyItem.NewValue;

                        if (propertyItem.PropertyName == "SpecialityName")
                        {
                            // The existence check covers every local speciality; a speciality
                            // inserted here is not added to the area's own list.
                            if (!existingSpecialities.Exists(x => x.SpecialityID == idToFilter))
                            {
                                //create new speciality
                                var speciality = new Speciality()
                                {
                                    SpecialityID = Convert.ToString(idToFilter),
                                    Title = value,
                                    IsDeleted = false
                                };
                                specialityLiteDbRepository.Insert(speciality);
                            }
                            else
                            {
                                // An existing speciality is retitled only if it also appears on
                                // the area's list, so a speciality linked to another area is left
                                // unchanged.
                                var existingSpeciality = existingArea.Speciality?.Find(x => x.SpecialityID == idToFilter);
                                if (existingSpeciality != null)
                                {
                                    var existingSpeciality1 = specialityLiteDbRepository.GetObject(existingSpeciality.SpecialityID);
                                    if (existingSpeciality1 != null)
                                    {
                                        existingSpeciality1.Title = value;
                                        existingSpeciality1.IsDeleted = false;
                                        specialityLiteDbRepository.Update(existingSpeciality1);
                                    }
                                }
                            }
                        }
                    }
                });
                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// With a speciality part in the EntityID, only that speciality is deleted and removed from
        /// the area, and the area is updated. Without one, every speciality the cloud lists for the
        /// area is deleted locally, followed by the area itself.
        /// </summary>
        private async Task DeleteAreasFromLiteDbAsync(Area area, LogSync syncLogItem)
        {
            string? specialityID, areaID = "";
            try
            {
                specialityID = "";
                if (syncLogItem.EntityID.Contains('~'))
                {
                    areaID = syncLogItem.EntityID.Split('~')[0];
                    specialityID = syncLogItem.EntityID.Split('~')[1];
                }
                else
                {
                    areaID = syncLogItem.EntityID;
                }

                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Area> areaLiteDbRepository = new AreaLiteDBRepo(db);
                    IRepository<Speciality> specialityLiteDbRepository = new SpecialityLiteDBRepo(db);
                    // The cloud lookup inside the callback uses the session the calling handler
                    // still holds in _session.
                    AreaSpecialityScyllaDBRepo _areaSpecialityScyllaDBRepo = new AreaSpecialityScyllaDBRepo(_session);
                    if (!string.IsNullOrEmpty(specialityID))
                    {
                        Speciality speciality = specialityLiteDbRepository.GetObject(specialityID);
                        specialityLiteDbRepository.Delete(speciality);
                        var existingSpeciality = area.Speciality.Find(s => s.SpecialityID == specialityID);
                        area.Speciality.Remove(existingSpeciality);
                        areaLiteDbRepository.Update(area);
                    }
                    else
                    {
                        var specialityData = _areaSpecialityScyllaDBRepo.GetAllByArea(areaID).ToList();
                        foreach (var specialityItem in specialityData)
                        {
                            Speciality speciality = specialityLiteDbRepository.GetObject(specialityItem.SpecialityID.ToString());
                            specialityLiteDbRepository.Delete(speciality);
                        }
                        areaLiteDbRepository.Delete(area);
                    }
                });
                // Marking the entry uses a new session stored in _session.
                _session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(_session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Only queues the rebuild; the task's own failures are handled inside
        /// AddModulePracticalToLiteDbAsync, so this try only covers creating the task.
        /// </summary>
        private async Task ProcessModulePracticalsScyllaToLite(LogSync syncActivityLog)
        {
            try
            {
                tasks.Add(AddModulePracticalToLiteDbAsync(syncActivityLog));
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
        }

        /// <summary>
        /// Rebuilds one local module from the cloud: the cloud practicals for the module and the
        /// client's enrolment decide what is written. The old local module and its practicals are
        /// deleted, a new module is built from the first cloud row, and each cloud practical is
        /// inserted and attached. Then images are downloaded, the client record is refreshed, and
        /// the entry is marked.
        /// </summary>
        private async Task AddModulePracticalToLiteDbAsync(LogSync syncActivityLog)
        {
            try
            {
                _session = OpenSession();

                // The module id is the part before the first "~"; "M1~P3" gives "M1", and an id
                // without "~" is used whole.
                string moduleID = Convert.ToString(syncActivityLog.EntityID.Split("~")[0]);

                ModulePracticalsScyllaDBRepo modulePracticalsScyllaRepo = new ModulePracticalsScyllaDBRepo(_session);
                // The practicals are ordered by PracticalID, so the first row, which supplies the
                // module fields, is the one with the smallest id.
                List<ModulePracticals> modulePracticalsList = modulePracticalsScyllaRepo.GetAllByModuleID(moduleID).OrderBy(m => m.PracticalID).ToList();

                ClientModulesScyllaDBRepo clientModulesRepo = new ClientModulesScyllaDBRepo(_session);
                var clientModulesList = clientModulesRepo.GetAll(syncActivityLog.ClientID.ToString()).ToList();

                ClientModules clientModule = null;
                // A module id that is not a GUID, or one the client is not enrolled in, leaves
                // clientModule null, and the method returns without changing anything or marking
                // the entry.
                if (Guid.TryParse(moduleID, out Guid moduleGuid))
                {
                    clientModule = clientModulesList.FirstOrDefault(x => x.ModuleID == moduleGuid);
                }

                if (clientModule == null) { return; }

                // An empty cloud list (a failed read also comes back empty) leaves the local
                // module as it is and the entry unmarked.
                if (modulePracticalsList.Count == 0) { return; }

                // The expiry comes from the client's enrolment rather than from the module rows,
                // since each client can have its own date.
                var moduleExpiryDate = clientModule.ExpiresOn;

                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Speciality> speciLiteRepo = new SpecialityLiteDBRepo(db);
                    List<Speciality> speciListLite = speciLiteRepo.GetAll().ToList();

                    IRepository<LiteDbModel.Module> moduleLiteRepo = new ModuleLiteDBRepo(db);
                    LiteDbModel.Module module = moduleLiteRepo.GetObject(moduleID);
                    IRepository<Practical> practicalLiteRepo = new PracticalLiteDBRepo(db);
                    if (module != null)
                    {
                        foreach (Practical item in module.Practicals)
                        {
                            Practical practical = practicalLiteRepo.GetObject(item.PracticalID);
                            practicalLiteRepo.Delete(practical);
                        }
                        // The old copy is deleted before the new one is built from the cloud list.
                        moduleLiteRepo.Delete(module);
                    }

                    // The module-level fields repeat on each cloud row, so the first row is taken
                    // as the source. LastUpdate prefers ExeUploadedOn, then UpdatedOn, then
                    // DateTime.MinValue, with the cloud times converted from UTC.
                    module = new LiteDbModel.Module
                    {
                        ModuleID = Convert.ToString(modulePracticalsList[0].ModuleID),
                        BuildName = modulePracticalsList[0].BuildInfo.Name,
                        Version = Convert.ToString(modulePracticalsList[0].BuildInfo.Version),
                        SpaceRequired = Convert.ToString(modulePracticalsList[0].BuildInfo.SizeInMB),
                        CreatedBy = modulePracticalsList[0].CreatedBy != null ? Convert.ToString(modulePracticalsList[0].CreatedBy.Item1) : null,
                        CreatedOn = modulePracticalsList[0].CreatedOn,
                        Description = modulePracticalsList[0].Description,
                        ImageURL = modulePracticalsList[0].ImageURL,
                        IsActive = modulePracticalsList[0].IsActive,
                        Overview = modulePracticalsList[0].Overview,
                        Title = modulePracticalsList[0].Title,
                        ExpiryDate = moduleExpiryDate,
                        Practicals = new List<Practical>(),
                        UpdatedBy = modulePracticalsList[0].UpdatedBy != null ? Convert.ToString(modulePracticalsList[0].UpdatedBy.Item1) : null,
                        UpdatedOn = modulePracticalsList[0].UpdatedOn.HasValue ? ConvertUtcToLocal(modulePracticalsList[0].UpdatedOn.Value) : DateTime.MinValue,
                        LastUpdate = modulePracticalsList[0].ExeUploadedOn.HasValue ? ConvertUtcToLocal(modulePracticalsList[0].ExeUploadedOn.Value) : (modulePracticalsList[0].UpdatedOn.HasValue ? ConvertUtcToLocal(modulePracticalsList[0].UpdatedOn.Value) : DateTime.MinValue)
                    };

                    foreach (ModulePracticals item in modulePracticalsList)
                    {
                        Practical practical = new Practical
                        {
                            PracticalID = item.PracticalID.ToString(),
                            CreatedBy = item.CreatedBy != null ? Convert.ToString(item.CreatedBy.Item1) : null,
                            CreatedOn = item.CreatedOn,
                            Description = item.PracticalDescription,
                            Order = item.PracticalOrder,
                            Title = item.PracticalTitle,
                            Module = moduleID,
                            UpdatedBy = item.UpdatedBy != null ? Convert.ToString(item.UpdatedBy.Item1) : null,
                            UpdatedOn = item.UpdatedOn.HasValue ? ConvertUtcToLocal(item.UpdatedOn.Value) : DateTime.MinValue,
                            IsDeleted = item.IsDeleted
                        };
                        // Each practical goes into its own collection and also into the module's
                        // embedded list before the module is inserted.
                        practicalLiteRepo.Insert(practical);
                        module.Practicals.Add(practical);
                    }
                    moduleLiteRepo.Insert(module);
                });

                DownloadResults downloadResults = await ImageDownloader.DownloadImagesAsync(moduleID, null, null);

                // Refresh client data from ScyllaDB
                await RefreshClientDataFromScyllaDbAsync(syncActivityLog);

                // Update sync status
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(_session);
                // The entry is marked only after the images have been downloaded and the client
                // refreshed, so an exception in either leaves it for the next pull.
                synScyllaDBLocalRepository.Update(syncActivityLog);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        // Helper method to convert UTC time to local time
        private DateTime ConvertUtcToLocal(DateTime utcDateTime)
        {
            // SpecifyKind overrides whatever kind the value had, so the input is always read as
            // UTC; 08:00 on a UTC+5:30 machine becomes 13:30.
            try
            {
                // Ensure the DateTime is in UTC format
                var utc = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);

                // Convert to local time zone
                return utc.ToLocalTime();
            }
            catch (Exception ex)
            {
                // Log error and return original time as fallback
                loggingService?.LogError(
                    MethodBase.GetCurrentMethod().DeclaringType.FullName,
                    Guid.Empty,
                    new Exception($"Error converting UTC to Local time for {utcDateTime}", ex));
                return utcDateTime; // Return original time if conversion fails
            }
        }

        // Replace the local client record with the current ScyllaDB data
        private async Task RefreshClientDataFromScyllaDbAsync(LogSync syncActivityLog)
        {
            // Replaces the local client with the cloud version: the cloud clients are read and
            // filtered in memory by id and by not being deleted, then the local record is deleted,
            // converted anew and inserted. The delete comes before the conversion, so a null
            // conversion result leaves no local client record.
            try
            {
                var clientId = syncActivityLog.ClientID.ToString();

                // 1. Fetch updated client data from ScyllaDB
                IRepository<Clients> clientScyllaRepo = new ClientScyllaDBRepo(_session);
                // GetAll reads all cloud clients and the filter runs here in memory; when no row
                // matches, the local record is left as it is.
                var scyllaClients = clientScyllaRepo.GetAll()
                    .Where(c => c.ClientID.ToString() == clientId && !c.IsDeleted).ToList();

                if (scyllaClients.Any())
                {
                    Clients scyllaClient = scyllaClients.First();

                    // 2. Remove client data from LiteDB
                    await _sharedDbService.ExecuteAsync(db =>
                    {
                        IRepository<LiteDbModel.Client> clientLiteDbRepo = new ClientLiteDBRepo(db);

                        // Delete existing client
                        var existingClient = clientLiteDbRepo.GetObject(clientId);
                        if (existingClient != null)
                        {
                            clientLiteDbRepo.Delete(existingClient);
                        }
                    });

                    // 3. Convert ScyllaDB client to LiteDB model
                    LiteDbModel.Client liteClient = await ConvertScyllaClientToLiteModelAsync(scyllaClient);

                    // 4. Insert fresh client data to LiteDB
                    if (liteClient != null)
                    {
                        await _sharedDbService.ExecuteAsync(db =>
                        {
                            IRepository<LiteDbModel.Client> clientLiteDbRepo = new ClientLiteDBRepo(db);
                            clientLiteDbRepo.Insert(liteClient);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                loggingService.LogError(
                    MethodBase.GetCurrentMethod().DeclaringType.FullName,
                    syncActivityLog.LogID,
                    ex);
            }
        }

        // Helper method to convert ScyllaDB client to LiteDB model
        private async Task<LiteDbModel.Client> ConvertScyllaClientToLiteModelAsync(Clients scyllaClient)
        {
            // Builds the local client from the cloud row: null strings become empty strings,
            // UpdatedOn is converted from UTC while CreatedOn is copied as is, and the nested
            // lists are built by the helpers below. Any failure is logged and gives null.
            try
            {
                // Basic client information
                LiteDbModel.Client liteClient = new LiteDbModel.Client
                {
                    ClientID = scyllaClient.ClientID.ToString(),
                    Name = scyllaClient.Name ?? "",
                    Type = scyllaClient.Type ?? "",
                    IsActive = scyllaClient.IsActive,
                    NoOfMachines = scyllaClient.NoOfMachines,
                    IsDeleted = scyllaClient.IsDeleted,
                    CreatedOn = scyllaClient.CreatedOn,
                    UpdatedOn = scyllaClient.UpdatedOn.HasValue ? ConvertUtcToLocal(scyllaClient.UpdatedOn.Value) : DateTime.MinValue,
                    Logo = scyllaClient.Logo ?? "",
                };

                // Convert Address
                liteClient.Address = ConvertScyllaAddressToLite(scyllaClient.Address);

                // Convert Contacts
                liteClient.Contacts = ConvertScyllaContactsToLite(scyllaClient.Contacts);

                // Convert Machines
                liteClient.Machines = ConvertScyllaMachinesToLite(scyllaClient.Machines);

                // Convert CreatedBy and UpdatedBy
                liteClient.CreatedBy = ConvertScyllaCreatedByToLite(scyllaClient.CreatedBy);
                // Only the GUID of the updater is kept; the system part of the tuple is dropped.
                liteClient.UpdatedBy = ConvertScyllaUpdatedByToLite(scyllaClient.UpdatedBy);

                // Convert ModulesEnrolled - need to query ClientModules repo for this
                liteClient.ModulesEnrolled = await GetScyllaModulesEnrolledForClientAsync(scyllaClient.ClientID);

                return liteClient;
            }
            catch (Exception ex)
            {
                loggingService.LogError(
                    MethodBase.GetCurrentMethod().DeclaringType.FullName,
                    Guid.Empty,
                    ex);
                return null;
            }
        }

        // Helper conversion methods
        private List<Addres> ConvertScyllaAddressToLite(ScyllaDbModel.Address scyllaAddress)
        {
            // A missing cloud address, or a failed conversion, still gives a one-element list
            // holding an empty Addres, so the local record always has one address entry.
            try
            {
                if (scyllaAddress == null)
                    return new List<Addres> { new Addres() };

                var liteAddress = new Addres
                {
                    Street1 = scyllaAddress.Street1 ?? "",
                    Street2 = scyllaAddress.Street2 ?? "",
                    Area = scyllaAddress.Area ?? "",
                    City = scyllaAddress.City ?? "",
                    State = scyllaAddress.State ?? "",
                    Zip = scyllaAddress.Zip ?? "",
                    Country = scyllaAddress.Country ?? ""
                };

                return new List<Addres> { liteAddress };
            }
            catch (Exception ex)
            {
                return new List<Addres> { new Addres() };
            }
        }

        /// <summary>
        /// Copies each contact with empty strings in place of nulls; a null or empty source, or any
        /// failure, gives an empty list.
        /// </summary>
        private List<LiteDbModel.ContactPerson> ConvertScyllaContactsToLite(IEnumerable<ScyllaDbModel.ContactPerson> scyllaContacts)
        {
            try
            {
                if (scyllaContacts == null || !scyllaContacts.Any())
                    return new List<LiteDbModel.ContactPerson>();

                var liteContacts = new List<LiteDbModel.ContactPerson>();

                foreach (var contact in scyllaContacts)
                {
                    var liteContact = new LiteDbModel.ContactPerson
                    {
                        Name = new LiteDbModel.FullName
                        {
                            FirstName = contact.Name?.FirstName ?? "",
                            LastName = contact.Name?.LastName ?? ""
                        },
                        Title = contact.Title ?? "",
                        Email = contact.Email ?? "",
                        Numbers = new List<LiteDbModel.ContactNumber>()
                    };

                    if (contact.Numbers != null)
                    {
                        foreach (var number in contact.Numbers)
                        {
                            liteContact.Numbers.Add(new LiteDbModel.ContactNumber
                            {
                                Type = number.Type ?? "",
                                Country = number.Country ?? "",
                                Number = number.Number ?? ""
                            });
                        }
                    }

                    liteContacts.Add(liteContact);
                }

                return liteContacts;
            }
            catch (Exception ex)
            {
                return new List<LiteDbModel.ContactPerson>();
            }
        }

        /// <summary>
        /// Copies machine id, name, type and active flag for each cloud machine, with empty strings
        /// for null text.
        /// </summary>
        private List<LiteDbModel.Machines> ConvertScyllaMachinesToLite(IEnumerable<ScyllaDbModel.Machine> scyllaMachines)
        {
            try
            {
                if (scyllaMachines == null || !scyllaMachines.Any())
                    return new List<LiteDbModel.Machines>();

                var liteMachines = new List<LiteDbModel.Machines>();

                foreach (var machine in scyllaMachines)
                {
                    liteMachines.Add(new LiteDbModel.Machines
                    {
                        MachineID = machine.MachineID ?? "",
                        Name = machine.Name ?? "",
                        Type = machine.Type ?? "",
                        IsActive = machine.IsActive
                    });
                }

                return liteMachines;
            }
            catch (Exception ex)
            {
                return new List<LiteDbModel.Machines>();
            }
        }

        /// <summary>
        /// The tuple's first item is the user GUID and the second the system name; a null tuple
        /// gives a null CreatedBy.
        /// </summary>
        private LiteDbModel.CreatedBy ConvertScyllaCreatedByToLite(Tuple<Guid, string> createdBy)
        {
            try
            {
                if (createdBy == null)
                    return null;

                return new LiteDbModel.CreatedBy
                {
                    UserId = createdBy.Item1.ToString(),
                    System = createdBy.Item2 ?? ""
                };
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only the GUID of the tuple, as a string, or null when there is no tuple.
        /// </summary>
        private string ConvertScyllaUpdatedByToLite(Tuple<Guid, string> updatedBy)
        {
            try
            {
                if (updatedBy == null)
                    return null;

                return updatedBy.Item1.ToString();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        // Helper method to get ModulesEnrolled from ScyllaDB
        private async Task<List<LiteDbModel.ModulesEnrolled>> GetScyllaModulesEnrolledForClientAsync(Guid clientId)
        {
            // Only the module ids of the client's cloud enrolments are copied; a failed query
            // gives an empty list rather than stopping the client conversion.
            try
            {
                // Query the client modules repository
                ClientModulesScyllaDBRepo clientModulesScyllaRepo = new ClientModulesScyllaDBRepo(_session);
                var clientModules = clientModulesScyllaRepo.GetAll(clientId.ToString()).ToList();

                var modulesEnrolled = new List<LiteDbModel.ModulesEnrolled>();

                foreach (var module in clientModules)
                {
                    modulesEnrolled.Add(new LiteDbModel.ModulesEnrolled
                    {
                        ModuleID = module.ModuleID.ToString()
                    });
                }

                return modulesEnrolled;
            }
            catch (Exception ex)
            {
                return new List<LiteDbModel.ModulesEnrolled>();
            }
        }

        /// <summary>
        /// Drops the local package and rebuilds it from the cloud when the client's link to it is
        /// not deleted, whether or not the entry comes with a change list.
        /// </summary>
        private async Task ProcessPackagePracticalsScyllaToLite(LogSync syncActivityLog)
        {
            // The package id is the part of the EntityID before the first "~".
            try
            {
                _session = OpenSession();

                string packageID = Convert.ToString(syncActivityLog.EntityID.Split("~")[0]);

                ClientPackagesScyllaDBRepo clientPackagesRepo = new ClientPackagesScyllaDBRepo(_session);
                var clientPackageList = clientPackagesRepo.GetAll(syncActivityLog.ClientID.ToString()).ToList();
                // Guid.Parse runs inside the predicate, so a package id that is not a GUID throws
                // on the first row and the error is logged against the entry.
                var clientPackages = clientPackageList.FirstOrDefault(x => x.PackageID == Guid.Parse(packageID));

                Package packageObj = null;
                // The local package is deleted before the cloud link is checked, so a package
                // whose link is deleted ends up removed locally.
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Package> packageLiteRepo = new PackageLiteDBRepo(db);
                    packageObj = packageLiteRepo.GetObject(packageID);
                    if (packageObj != null)
                    {
                        packageLiteRepo.Delete(packageObj);
                    }
                });

                if (!clientPackages.IsDeleted)
                {
                    // Builds and queues the package inserts synchronously before the image
                    // download starts.
                    AddPackagePracticalScyllaToLite(packageID, syncActivityLog);

                    // Download images needed for this package's Practicals
                    DownloadResults downloadResults = await ImageDownloader.DownloadImagesAsync(null, packageID, null);
                }

                // Update sync status
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(_session);
                // The entry is marked here whether or not a rebuild happened; the queued package
                // inserts mark it again when they finish.
                synScyllaDBLocalRepository.Update(syncActivityLog);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncActivityLog.LogID, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Reads every cloud row of the package, builds the package tree from them and queues one
        /// insert per resulting package; .Result blocks until the build completes.
        /// </summary>
        private void AddPackagePracticalScyllaToLite(string packageID, LogSync syncActivityLog)
        {
            try
            {
                PackagePracticalsScyllaDBRepo packagePracticalsScyllaRepo = new PackagePracticalsScyllaDBRepo(_session);
                List<PackagePracticals> allPracticalsInPackage = packagePracticalsScyllaRepo.GetPackagePracticals(packageID).ToList();

                // Build structured package data from ordered packagePracticals table
                var structuredPackages = BuildPackagesFromPracticals(allPracticalsInPackage, syncActivityLog);

                foreach (var package in structuredPackages.Result)
                {
                    tasks.Add(InsertPackageToLiteDbAsync(package, syncActivityLog));
                }
            }
            catch (Exception)
            {
                // A failed read reaches the caller, which logs it and leaves the entry pending.
                throw;
            }
        }

        // Build complete package structure from ordered PackagePracticals table
        private async Task<List<Package>> BuildPackagesFromPracticals(List<PackagePracticals> allPackagePracticals, LogSync syncActivityLog)
        {
            // Groups the cloud rows into packages and builds each package's folder tree. Rows are
            // sorted by TopicOrder, then PracticalOrder; rows with (TopicOrder, PracticalOrder) of
            // (2,1), (1,3) and (1,1) are processed as (1,1), (1,3), (2,1). Any exception gives an
            // empty list, so nothing is queued for insert.
            try
            {
                var packages = new Dictionary<Guid, Package>();

                // Order by TopicOrder first, then by PracticalOrder
                var orderedPackagePracticals = allPackagePracticals
                    .OrderBy(p => p.TopicOrder)
                    .ThenBy(p => p.PracticalOrder)
                    .ToList();

                // Process each entry in the ordered table directly
                foreach (var packagePractical in orderedPackagePracticals)
                {
                    // Rows are processed one at a time, so the first row of a package creates its
                    // Package object and later rows add to it.
                    await ProcessPackagePractical(packagePractical, packages, syncActivityLog.ClientID);
                }

                // Ensure all folders and practicals are properly sorted
                foreach (var package in packages.Values)
                {
                    // The tree is sorted once at the end, after every row has been placed.
                    SortPackageStructure(package);
                }

                return packages.Values.ToList();
            }
            catch (Exception ex)
            {
                return new List<Package>();
            }
        }

        /// <summary>
        /// Places one cloud row in the package tree. The first row for a package id creates the
        /// package from that row's fields, its area and speciality from the PrimarySpeciality pair,
        /// and its expiry from the client's package link. Every row then becomes a practical tied
        /// to its module, and any exception skips the row without a log entry.
        /// </summary>
        private async Task ProcessPackagePractical(PackagePracticals packagePractical, Dictionary<Guid, Package> packages, Guid clientID)
        {
            try
            {
                var packageId = packagePractical.PackageID;
                var topicId = packagePractical.TopicID;
                var practicalId = packagePractical.PracticalID;

                // Create package if it doesn't exist
                if (!packages.TryGetValue(packageId, out var package))
                {
                    IRepository<AreaSpeciality> areaSpecialityScyllaRepo = new AreaSpecialityScyllaDBRepo(_session);
                    // The key is the two tuple items joined by "~", so ("A1","S7") is looked up as
                    // "A1~S7"; a missing cloud row leaves AreaId and SpecialityId null.
                    AreaSpeciality areaSpeciality = areaSpecialityScyllaRepo.GetObject($"{packagePractical.PrimarySpeciality.Item1}~{packagePractical.PrimarySpeciality.Item2}");

                    var clientPackages = new ClientPackagesScyllaDBRepo(_session);
                    var clientPackageList = clientPackages.GetAll(clientID.ToString()).ToList();
                    var clientPackageRelation = clientPackageList.FirstOrDefault(x => x.PackageID == packageId);

                    package = new Package
                    {
                        PackageID = packageId.ToString(),
                        Title = packagePractical.Title ?? "Unknown Package",
                        Description = packagePractical.Description ?? "",
                        ImageURL = packagePractical.ImageURL,
                        IsActive = packagePractical.IsActive,
                        CreatedOn = packagePractical.CreatedOn,
                        CreatedBy = packagePractical.CreatedBy.Item1.ToString(),
                        AreaId = areaSpeciality != null ? areaSpeciality.AreaID.ToString() : null,
                        SpecialityId = areaSpeciality != null ? areaSpeciality.SpecialityID.ToString() : null,
                        Children = new List<PackageFolder>(),
                        ExpiresOn = clientPackageRelation.ExpiresOn
                    };
                    packages[packageId] = package;
                }

                ModulePracticalsScyllaDBRepo modulePracticalsScyllaRepo = new ModulePracticalsScyllaDBRepo(_session);
                // Each practical's module is looked up in the cloud; a missing module row makes
                // ModuleID throw, and that row is skipped by the empty catch.
                ModulePracticals modulePractical = modulePracticalsScyllaRepo.GetModuleByPractical(practicalId.ToString());

                // Create practical object
                var practical = new Practical
                {
                    PracticalID = practicalId.ToString(),
                    Title = packagePractical.PracticalTitle ?? packagePractical.Title ?? "Unknown Practical",
                    Description = packagePractical.PracticalDescription ?? packagePractical.Description ?? "",
                    Order = packagePractical.PracticalOrder,
                    Module = modulePractical.ModuleID.ToString(),
                    CreatedOn = packagePractical.CreatedOn,
                    CreatedBy = packagePractical.CreatedBy.Item1.ToString(),
                    UpdatedOn = packagePractical.UpdatedOn.HasValue ? ConvertUtcToLocal(packagePractical.UpdatedOn.Value) : DateTime.MinValue,
                    UpdatedBy = packagePractical.UpdatedBy == null ? "" : packagePractical.UpdatedBy.Item1.ToString(),
                    IsDeleted = packagePractical.IsDeleted
                };

                // Add practical to the correct position in the hierarchy
                AddPracticalToPackageStructure(package, packagePractical, practical);
            }
            catch (Exception ex)
            {
            }
        }

        // Add practical to the correct folder/topic structure in the package
        private void AddPracticalToPackageStructure(Package package, PackagePracticals packagePractical, Practical practical)
        {
            // Walks the row's TopicPath in PathOrder, matching folders by title at each level and
            // creating the missing ones, then finds or creates the topic by TopicID under the
            // deepest folder, or at the package root when there is no path, and adds the practical
            // once. A path of Anatomy then Heart with topic T gives Package, Anatomy, Heart, T.
            try
            {
                var currentChildren = package.Children;
                PackageFolder currentFolder = null;

                // Navigate through Folder path if exists to create proper hierarchy
                if (packagePractical.TopicPath != null && packagePractical.TopicPath.Any())
                {
                    // PathOrder decides the nesting depth, so the path entries can arrive in any
                    // order.
                    var sortedFolders = packagePractical.TopicPath.OrderBy(f => f.PathOrder).ToList();

                    foreach (var folder in sortedFolders)
                    {
                        // Find existing folder or create new one
                        var existingFolder = currentChildren.FirstOrDefault(f =>
                            f.Title == folder.Title &&
                            f.NodeType == "Folder");

                        // Folders match by title and node type only, so two rows with the same
                        // folder title at the same level share one folder.
                        if (existingFolder == null)
                        {
                            // Create new folder
                            existingFolder = new PackageFolder
                            {
                                PackageFolderID = Guid.NewGuid().ToString(),
                                Title = folder.Title,
                                NodeType = "Folder",
                                Order = packagePractical.TopicOrder,
                                Children = new List<PackageFolder>(),
                                Practicals = new List<Practical>()
                            };
                            currentChildren.Add(existingFolder);
                        }
                        else if (existingFolder.Order == 0 || packagePractical.TopicOrder < existingFolder.Order)
                        {
                            // Update folder order to minimum topic order within this folder
                            existingFolder.Order = packagePractical.TopicOrder;
                        }

                        // Descending one level: the next path entry or the topic is searched for
                        // among this folder's children.
                        currentFolder = existingFolder;
                        currentChildren = currentFolder.Children;
                    }
                }

                // Topics match by TopicID rather than by title, so two topics with the same title
                // stay separate.
                var topic = currentChildren.FirstOrDefault(f =>
                    f.PackageFolderID == packagePractical.TopicID.ToString() &&
                    f.NodeType == "Topic");

                if (topic == null)
                {
                    topic = new PackageFolder
                    {
                        PackageFolderID = packagePractical.TopicID.ToString(),
                        Title = packagePractical.TopicTitle ?? "Unknown Topic",
                        NodeType = "Topic",
                        Order = packagePractical.TopicOrder,
                        Children = new List<PackageFolder>(),
                        Practicals = new List<Practical>()
                    };
                    currentChildren.Add(topic);
                }


                // Add the practical to this topic if it doesn't already exist
                if (!topic.Practicals.Any(p => p.PracticalID == practical.PracticalID))
                {
                    topic.Practicals.Add(practical);
                }
            }
            catch (Exception ex)
            {
            }
        }


        // Method to set order for package folders
        private void SetFolderOrder(PackageFolder folder, int order)
        {
            // Key format "id_title_nodeType"; the same key is read back by GetFolderOrder.
            var folderKey = $"{folder.PackageFolderID}_{folder.Title}_{folder.NodeType}";
            _folderOrders[folderKey] = order;
        }

        // Sort the entire package structure from the ordered table
        private void SortPackageStructure(Package package)
        {
            // Sorts the top level by Order and then each subtree; OrderBy is stable, so children
            // with equal Order keep the order in which rows created them.
            try
            {
                if (package.Children?.Any() == true)
                {
                    // Sort folders and topics by their order
                    package.Children = package.Children.OrderBy(c => c.Order).ToList();

                    // Recursively sort children
                    foreach (var child in package.Children)
                    {
                        SortFolderStructure(child);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void SortFolderStructure(PackageFolder folder)
        {
            try
            {
                // Sort child folders/topics
                if (folder.Children?.Any() == true)
                {
                    // Children are sorted and then visited in their new order, so every level of
                    // the tree ends up sorted.
                    folder.Children = folder.Children.OrderBy(c => c.Order).ToList();

                    // Recursively sort
                    foreach (var child in folder.Children)
                    {
                        SortFolderStructure(child);
                    }
                }

                if (folder.Practicals?.Any() == true)
                {
                    // Practicals under a topic are sorted by their practical order.
                    folder.Practicals = folder.Practicals.OrderBy(p => p.Order).ToList();
                }
            }
            catch (Exception ex)
            {
            }
        }
        private int GetFolderOrder(PackageFolder folder)
        {
            var folderKey = $"{folder.PackageFolderID}_{folder.Title}_{folder.NodeType}";
            // An unknown folder key gives 0 rather than throwing.
            return _folderOrders.TryGetValue(folderKey, out int order) ? order : 0;
        }

        /// <summary>
        /// Inserts one built package locally, then marks the cloud log entry on its own session;
        /// when a pull produces several packages, each insert marks the same entry.
        /// </summary>
        private async Task InsertPackageToLiteDbAsync(Package package, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Package> packageLiteRepo = new PackageLiteDBRepo(db);
                    packageLiteRepo.Insert(package);
                });

                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Update counterpart of InsertPackageToLiteDbAsync.
        /// </summary>
        private async Task UpdatePackageToLiteDbAsync(Package package, LogSync syncLogItem)
        {
            try
            {
                await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<Package> packageLiteRepo = new PackageLiteDBRepo(db);
                    packageLiteRepo.Update(package);
                });

                using ISession session = OpenSession();
                IRepository<LogSync> synScyllaDBLocalRepository = new SyncScyllaDBRepo(session);
                synScyllaDBLocalRepository.Update(syncLogItem);
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, syncLogItem.LogID, ex);
            }
        }

        /// <summary>
        /// Copies analytics, practical and user activity logs from the cloud for the current
        /// client. For each kind, an empty local collection fetches everything for the client, and
        /// otherwise only rows since _lastSyncDate are fetched; rows whose LogID already exists
        /// locally are skipped.
        /// </summary>
        private async Task SyncCrossMachineAnalyticsData(Guid clientID)
        {
            try
            {
                _session = OpenSession();
                // Get Existing LiteDB Data for vrAnalytics, practicalActivityLogData & userActivityLogData
                IEnumerable<VRAnalytics> vrAnalyticsLiteData = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<VRAnalytics> vrAnalyticsLiteDbRepository = new VRAnalyticsLiteDBRepo(db);
                    return vrAnalyticsLiteDbRepository.GetAll();
                });
                IEnumerable<PracticalActivityLog> practicalLiteData = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<PracticalActivityLog> practicalActivityLogLiteDbRepository = new PracticalActivityLogLiteDBRepo(db);
                    return practicalActivityLogLiteDbRepository.GetAll();
                });
                IEnumerable<UserActivityLog> userActivityLog = await _sharedDbService.ExecuteAsync(db =>
                {
                    IRepository<UserActivityLog> userActivityLogLiteDbRepository = new UserActivityLogLiteDBRepo(db);
                    return userActivityLogLiteDbRepository.GetAll();
                });

                // Get data from ScyllaDB
                VRAnalyticsScyllaDBRepo vrAnalyticsScyllaRepo = new VRAnalyticsScyllaDBRepo(_session);
                // Count() enumerates the local result only to decide between the incremental query
                // and the full query.
                List<UnityLog> vrAnalyticsLogs = vrAnalyticsLiteData.Count() > 0 ?
                    vrAnalyticsScyllaRepo.GetAllForSync(_clientID, _lastSyncDate).ToList() :
                    vrAnalyticsScyllaRepo.GetAllForSyncByClientID(_clientID).ToList();
                PracticalActivityLogScyllaDBRepo practicalActivityLogScyllaRepo = new PracticalActivityLogScyllaDBRepo(_session);
                List<PracticalLog> practicalLogs = practicalLiteData.Count() > 0 ?
                    practicalActivityLogScyllaRepo.GetAllForSync(_clientID, _lastSyncDate).ToList() :
                    practicalActivityLogScyllaRepo.GetAllForSyncByClientID(_clientID).ToList();
                UserActivityLogScyllaDBRepo userActivityLogScyllaRepo = new UserActivityLogScyllaDBRepo(_session);
                List<UserLog> userActivityLogs = userActivityLog.Count() > 0 ?
                    userActivityLogScyllaRepo.GetAllForSync(_clientID, _lastSyncDate).ToList() :
                    userActivityLogScyllaRepo.GetAllForSyncByClientID(_clientID).ToList();

                // Insert into LiteDB only if record doesn't exist
                loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "*** Sync VRAnalytics Data ***");
                foreach (var log in vrAnalyticsLogs)
                {
                    loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName, log.LogID);
                    // The existence check and the insert run in one shared-service callback, so
                    // both use the same local database handle.
                    await _sharedDbService.ExecuteAsync(db =>
                    {
                        IRepository<VRAnalytics> vrLiteRepo = new VRAnalyticsLiteDBRepo(db);
                        var existing = vrLiteRepo.GetObject(log.LogID.ToString());
                        if (existing == null)
                        {
                            VRAnalytics vrAnalyticsData = TransformUnityLogToVRAnalytics(log, db);
                            vrLiteRepo.Insert(vrAnalyticsData);
                        }
                    });
                }

                loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "*** Sync PracticalActivityLog Data ***");
                foreach (var log in practicalLogs)
                {
                    loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName, log.LogID);
                    await _sharedDbService.ExecuteAsync(db =>
                    {
                        IRepository<PracticalActivityLog> practicalLiteRepo = new PracticalActivityLogLiteDBRepo(db);
                        var existing = practicalLiteRepo.GetObject(log.LogID.ToString());
                        if (existing == null)
                        {
                            PracticalActivityLog activityLog = TransformPracticalLogToPracticalActivityLog(log, db);
                            practicalLiteRepo.Insert(activityLog);
                        }
                    });
                }

                loggingService.LogMessage(MethodBase.GetCurrentMethod().DeclaringType.FullName, "*** Sync UserActivityLog Data ***");
                foreach (var log in userActivityLogs)
                {
                    loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName, log.LogID);
                    await _sharedDbService.ExecuteAsync(db =>
                    {
                        IRepository<UserActivityLog> userActivityLiteRepo = new UserActivityLogLiteDBRepo(db);
                        var existing = userActivityLiteRepo.GetObject(log.LogID.ToString());
                        if (existing == null)
                        {
                            UserActivityLog activityLog = TransformUserLogToUserActivityLog(log, db);
                            userActivityLiteRepo.Insert(activityLog);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // One failure ends the whole copy, and the rows inserted before it stay in the
                // local store.
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, Guid.Empty, ex);
            }
            finally
            {
                _session?.Dispose();
            }
        }

        /// <summary>
        /// Sends a GET to the configured URL with a 5-second timeout; any success status gives
        /// true, while an error status, a timeout or any other exception gives false.
        /// </summary>
        public async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(5); // Timeout after 5 seconds
                    using (var response = await httpClient.GetAsync(_databaseSettings.InternetCheckUrl))
                    {
                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps the five local table names to cloud table names; any other name gives an empty
        /// string, which matches no case in the pull dispatcher.
        /// </summary>
        public string GetTableName(string tableName)
        {
            var newName = "";
            switch (tableName)
            {
                case "Client":
                    newName = "clients";
                    break;
                case "User":
                    newName = "users";
                    break;
                case "PracticalActivityLog":
                    newName = "log_practicals";
                    break;
                case "UserActivityLog":
                    newName = "log_users";
                    break;
                case "VRAnalytics":
                    newName = "log_unity";
                    break;
            }
            return newName;
        }

        /// <summary>
        /// Builds a local analytics record from a cloud row for the cross-machine copy; CreatedOn
        /// is set to the current local time and TaskData is not copied. A failure is logged against
        /// the row and rethrown, so the calling copy loop ends in its own catch.
        /// </summary>
        private VRAnalytics TransformUnityLogToVRAnalytics(UnityLog source, LiteDatabase db)
        {
            try
            {
                // Handle collections conversion
                List<LiteDbModel.CrashData> crashData = new List<LiteDbModel.CrashData>();
                if (source.CrashReportData != null)
                {
                    foreach (var item in source.CrashReportData)
                    {
                        var converted = new LiteDbModel.CrashData
                        {
                            LogType = item.LogType,
                            Message = item.Message,
                            SceneName = item.SceneName,
                            StackTrace = item.StackTrace,
                            Time = item.Time
                        };
                        crashData.Add(converted);
                    }
                }

                // Handle location data with null checks
                var locationData = new LiteDbModel.LocationData();
                if (source.LocationData != null)
                {
                    locationData.Ip = source.LocationData.IP;
                    locationData.Loc = source.LocationData.Loc;
                    locationData.City = source.LocationData.City;
                }

                List<LiteDbModel.AssessmentData> assessmentData = new List<LiteDbModel.AssessmentData>();
                if (source.AssessmentData != null)
                {
                    foreach (var item in source.AssessmentData)
                    {
                        var converted = new LiteDbModel.AssessmentData
                        {
                            QuizName = item.QuizName,
                            ScorePercent = item.ScorePercent
                        };
                        assessmentData.Add(converted);
                    }
                }

                // Map properties with type conversions and null checks
                return new VRAnalytics
                {
                    VRAnalyticsLogID = source.LogID,
                    UserPin = Convert.ToInt32(source.UserPIN),
                    ModuleId = source.ModuleID?.ToString(),
                    PracticalId = source.PracticalID?.ToString(),
                    FpsDrop = source.FPSDrop,
                    DeviceModel = source.DeviceModel,
                    DeviceName = source.DeviceName,
                    VrDeviceModel = source.VRDeviceModel,
                    SessionDuration = source.SessionDuration,
                    EngagementTime = source.EngagementTime,
                    IsModuleCompleted = source.IsModuleCompleted,
                    TaskCompletionRate = source.TaskCompletionRate,
                    TaskSkipRate = source.TaskSkipRate,
                    ClientID = source.ClientID,
                    StartTime = source.StartTime,
                    EndTime = source.EndTime,
                    CrashReportData = crashData,
                    LocationData = locationData,
                    AssessmentData = assessmentData,
                    CreatedOn = System.DateTime.Now
                };
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, source.LogID, ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a cloud practical log to the local model with its ids as strings; a null PackageID
        /// stays null, and failures are logged and rethrown.
        /// </summary>
        private PracticalActivityLog TransformPracticalLogToPracticalActivityLog(PracticalLog source, LiteDatabase db)
        {
            try
            {
                return new PracticalActivityLog
                {
                    LogId = source.LogID,
                    LoggedInUser = source.LoggedInUser.ToString(),
                    PracticalUser = source.PracticalUser,
                    PracticalID = source.PracticalID.ToString(),
                    PackageID = source.PackageID?.ToString(),
                    ClientID = source.ClientID.ToString(),
                    ModuleID = source.ModuleID.ToString(),
                    MachineID = source.MachineID,
                    StartTime = source.StartTime,
                    EndTime = source.EndTime,
                    CreatedOn = source.CreatedOn,
                };
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, source.LogID, ex);
                throw;
            }
        }

        /// <summary>
        /// Maps a cloud user log to the local model; a null ModuleID stays null, and failures are
        /// logged and rethrown to the caller.
        /// </summary>
        private UserActivityLog TransformUserLogToUserActivityLog(UserLog source, LiteDatabase db)
        {
            try
            {
                return new UserActivityLog
                {
                    UserActivityLogID = source.LogID,
                    UserID = source.UserID.ToString(),
                    Action = source.Action,
                    ClientID = source.ClientID.ToString(),
                    ModuleID = source.ModuleID?.ToString(),
                    MachineID = source.MachineID,
                    CreatedOn = source.CreatedOn,
                };
            }
            catch (Exception ex)
            {
                loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, source.LogID, ex);
                throw;
            }
        }
    }
}
