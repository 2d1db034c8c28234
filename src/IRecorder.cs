/*
 * Declares the recording contract: saving one object or a batch, querying saved records by
 * creation-time window with paging and an optional text filter on their JSON, and an event for
 * newly saved records. Each query returns a tuple of the page of records plus a long Count.
 * GetRecords is marked obsolete in favour of GetRecordsAsync, which takes the same arguments, and
 * a second GetRecordsAsync overload adds an orderBy callback. Paging defaults to page index 0 and
 * page size 50.
 */
using Garretor.Repositories;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Recorders;

/// <summary>
/// In DefaultRecorder every member except Name and Config checks Config.EnableRecord: saves return
/// without storing anything and queries return an empty array with Count 0 when it is false.
/// SavedRecords is raised only after the insert has completed.
/// </summary>
public interface IRecorder
{
    /// <summary>
    /// Label for this recorder; DefaultRecorder returns Config.Name, whose default is "Recorder".
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Holds the name, the on/off switch and the retention time in seconds. Its properties are
    /// settable, and DefaultRecorder reads EnableRecord and KeepTime on every call or timer tick,
    /// so later changes take effect, except that the cleanup timer is started only at construction.
    /// </summary>
    RecorderConfig Config { get; }
    /// <summary>
    /// 记录信息
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="cancellationToken"></param>
    Task SaveRecordAsync(object obj, CancellationToken cancellationToken = default);

    /// <summary>
    /// 记录信息
    /// </summary>
    /// <param name="objs"></param>
    /// <param name="cancellationToken"></param>
    Task SaveRecordsAsync(IEnumerable<object> objs, CancellationToken cancellationToken = default);

    /// <summary>
    /// 查询时间段内的记录
    /// </summary>
    /// <param name="timeFrom"></param>
    /// <param name="timeTo"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="filter">过滤条件</param>
    /// <param name="isContain">等于""时需要</param>
    /// <param name="cancellationToken"></param>
    [Obsolete("请使用GetRecordsAsync")]
    Task<(IEnumerable<Record> Records, long Count)> GetRecords(
                                                               DateTime timeFrom,
                                                               DateTime timeTo,
                                                               int pageIndex = 0,
                                                               int pageSize = 50,
                                                               string filter = null, 
                                                               bool isContain = true,
                                                               CancellationToken cancellationToken = default);
    /// <summary>
    /// 查询时间段内的记录
    /// </summary>
    /// <param name="timeFrom"></param>
    /// <param name="timeTo"></param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="filter">过滤条件</param>
    /// <param name="isContain">等于""时需要</param>
    /// <param name="cancellationToken"></param>
    Task<(IEnumerable<Record> Records, long Count)> GetRecordsAsync(
                                                               DateTime timeFrom,
                                                               DateTime timeTo,
                                                               int pageIndex = 0,
                                                               int pageSize = 50,
                                                               string filter = null,
                                                               bool isContain = true,
                                                               CancellationToken cancellationToken = default);
    /// <summary>
    /// 查询时间段内的记录
    /// </summary>
    /// <param name="timeFrom"></param>
    /// <param name="timeTo"></param>
    /// <param name="orderBy">排序</param>
    /// <param name="pageIndex"></param>
    /// <param name="pageSize"></param>
    /// <param name="filter">过滤条件</param>
    /// <param name="isContain">等于""时需要</param>
    /// <param name="cancellationToken"></param>
    Task<(IEnumerable<Record> Records, long Count)> GetRecordsAsync(
                                                               DateTime timeFrom,
                                                               DateTime timeTo,
                                                               Action<IOrderBy<Record>> orderBy,
                                                               int pageIndex = 0,
                                                               int pageSize = 50,
                                                               string filter = null,
                                                               bool isContain = true,
                                                               CancellationToken cancellationToken = default);


    /// <summary>
    /// 保存了记录事触发
    /// </summary>
    event EventHandler<IEnumerable<Record>> SavedRecords;
}
