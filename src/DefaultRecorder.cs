/*
 * Stores arbitrary objects as JSON records through a repository, purges old ones on a timer, and
 * serves paged queries over a creation-time window. The constructor checks its dependencies and
 * then runs Init, which registers Record, waits for database setup and starts cleanup when
 * recording is enabled. Saves insert first and only then raise SavedRecords. While
 * Config.EnableRecord is false, saves do nothing and queries return an empty array with Count 0.
 */
using Garretor.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Garretor.Recorders;

public class DefaultRecorder : IRecorder
{
    private readonly IRepository _repository;
    private readonly ILogger _logger;
    /// <summary>
    /// Created in Init with an interval of 1000; its Elapsed handler deletes expired records.
    /// </summary>
    private SingleExecutionTimer _timer;
    public string Name => Config.Name;
    public RecorderConfig Config { get; }

    public event EventHandler<IEnumerable<Record>> SavedRecords;

    public DefaultRecorder(RecorderConfig config,
                           IRepository repository,
                           ILogger<DefaultRecorder> logger)
    {
        Check.NotNull(config, nameof(config));
        Check.NotNull(repository, nameof(repository));
        Check.NotNull(logger, nameof(logger));

        Config = config;
        _repository = repository;
        _logger = logger;

        Init();
    }

    private void Init()
    {
        _repository.CodeFirst.AddEntity<Record>();
        // Wait blocks the constructor until the database is ready, so a setup failure is thrown
        // from the constructor rather than on first use.
        _repository.InitDatabaseAsync().Wait();

        _timer = new SingleExecutionTimer(1000);
        _timer.Elapsed += Timer_Elapsed;
        // The timer is started only here, so turning EnableRecord on after construction enables
        // saving but not cleanup.
        if (Config.EnableRecord)
            _timer.Start();
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // The cutoff is now minus KeepTime seconds: with the default 2592000 it lies 30 days back,
        // and every record created at or before that instant is deleted.
        var minRecordTime = DateTime.Now.AddSeconds(Config.KeepTime * -1);
        _repository.DeleteAsync<Record>(record => record.CreationTime <= minRecordTime).Wait();
    }

    public async Task SaveRecordAsync(object obj, CancellationToken cancellationToken = default)
    {
        if (!Config.EnableRecord) return;

        var record = new Record(obj);
        await _repository.InsertAsync(record, cancellationToken);

        // Not awaited: the returned task completes once the insert finishes, and subscribers run
        // afterwards on the thread pool.
        Task.Run(() =>
        {
            SavedRecords?.Invoke(this, new[] { record });
        });
    }

    public async Task SaveRecordsAsync(IEnumerable<object> objs, CancellationToken cancellationToken = default)
    {
        if (!Config.EnableRecord) return;

        // ToArray enumerates objs once, so the same Record instances are both inserted and handed
        // to subscribers.
        var records = objs.Select(obj => new Record(obj)).ToArray();
        await _repository.InsertManyAsync(records, cancellationToken);

        await _repository.GetListAsync<Record>(r => true, 0, 50);
        Task.Run(() =>
        {
            SavedRecords?.Invoke(this, records);
        });
    }

    /// <summary>
    /// Its query logic is identical to the GetRecordsAsync overload without ordering.
    /// </summary>
    [Obsolete("请使用GetRecordsAsync")]
    public async Task<(IEnumerable<Record> Records, long Count)> GetRecords(DateTime timeFrom, DateTime timeTo, int pageIndex = 0, int pageSize = 50, string contain = null, bool isContain = true, CancellationToken cancellationToken = default)
    {
        if (!Config.EnableRecord) return (Array.Empty<Record>(), 0);

        if (string.IsNullOrEmpty(contain))
        {
            return await _repository.GetListAsync<Record>(record => record.CreationTime >= timeFrom && record.CreationTime < timeTo, pageIndex, pageSize, cancellationToken: cancellationToken);
        }

        return await _repository.GetListAsync<Record>(record => record.CreationTime >= timeFrom && record.CreationTime < timeTo && ((isContain && record.Json.Contains(contain)) || (!isContain && !record.Json.Contains(contain))), pageIndex, pageSize, cancellationToken: cancellationToken);
    }

    public async Task<(IEnumerable<Record> Records, long Count)> GetRecordsAsync(DateTime timeFrom, DateTime timeTo, int pageIndex = 0, int pageSize = 50, string filter = null, bool isContain = true, CancellationToken cancellationToken = default)
    {
        if (!Config.EnableRecord) return (Array.Empty<Record>(), 0);

        // The window is half-open, from timeFrom inclusive to timeTo exclusive. With a filter,
        // isContain true keeps records whose Json contains it and false keeps those that do not;
        // with a null or empty filter, isContain has no effect.
        if (string.IsNullOrEmpty(filter))
        {
            return await _repository.GetListAsync<Record>(record => record.CreationTime >= timeFrom && record.CreationTime < timeTo, pageIndex, pageSize, cancellationToken: cancellationToken);
        }

        return await _repository.GetListAsync<Record>(record => record.CreationTime >= timeFrom && record.CreationTime < timeTo && ((isContain && record.Json.Contains(filter)) || (!isContain && !record.Json.Contains(filter))), pageIndex, pageSize, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Filters exactly like the overload above; orderBy is passed on to the repository to set the
    /// sort before paging.
    /// </summary>
    public async Task<(IEnumerable<Record> Records, long Count)> GetRecordsAsync(DateTime timeFrom, DateTime timeTo, Action<IOrderBy<Record>> orderBy, int pageIndex = 0, int pageSize = 50, string filter = null, bool isContain = true, CancellationToken cancellationToken = default)
    {
        if (!Config.EnableRecord) return (Array.Empty<Record>(), 0);

        if (string.IsNullOrEmpty(filter))
        {
            return await _repository.GetListAsync<Record>(record => record.CreationTime >= timeFrom && record.CreationTime < timeTo, orderBy, pageIndex, pageSize, cancellationToken: cancellationToken);
        }

        return await _repository.GetListAsync<Record>(record => record.CreationTime >= timeFrom && record.CreationTime < timeTo && ((isContain && record.Json.Contains(filter)) || (!isContain && !record.Json.Contains(filter))), orderBy, pageIndex, pageSize, cancellationToken: cancellationToken);
    }
}
