/*
 * Tests DefaultRecorder against a SqliteRepository whose database file sits in a temp folder that
 * each test instance creates and that Dispose deletes. The tests cover the constructor's argument
 * checks, saving and the SavedRecords event, range, filter and paging queries, sorting, the purge
 * timer, and a disabled recorder. InsertAtAsync writes to the repository directly so that tests
 * can set each record's CreationTime, and the repository is also read directly to see rows the
 * recorder's own queries would not show.
 */
using Garretor.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garretor.Recorders.Tests;

public class RecorderTests : IDisposable
{
    /// <summary>
    /// Bounds both the wait for the event and the purge polling, so a failure shows up as a failed
    /// assertion instead of a hang.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and its own
    /// database.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("recorders").FullName;
    private readonly SqliteRepository _repository;

    public RecorderTests()
    {
        _repository = new SqliteRepository($"Data Source={Path.Combine(_folder, "records.db")}");
    }

    /// <summary>
    /// The recursive delete removes the database file along with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    private DefaultRecorder NewRecorder(RecorderConfig config = null)
    {
        return new DefaultRecorder(config ?? new RecorderConfig(), _repository, NullLogger<DefaultRecorder>.Instance);
    }

    /// <summary>
    /// Records are compared by their JSON text.
    /// </summary>
    private static IEnumerable<string> Texts(IEnumerable<Record> records) => records.Select(r => r.Json);

    /// <summary>
    /// Stores one record for each of the given times, in the order given.
    /// </summary>
    private async Task InsertAtAsync(params DateTime[] times)
    {
        // The repository keeps a CreationTime that is already set, and the stored JSON is the
        // quoted time such as "08:05:09", which the filter tests then search for.
        foreach (var time in times)
            await _repository.InsertAsync(new Record(time.ToString("HH:mm:ss")) { CreationTime = time });
    }

    [Fact]
    public void Constructor_TakesNameFromConfigAndRefusesNulls()
    {
        var logger = NullLogger<DefaultRecorder>.Instance;

        Assert.Equal("Pumps", NewRecorder(new RecorderConfig { Name = "Pumps" }).Name);
        // The parameter names must be exactly config, repository and logger for these asserts to
        // pass.
        Assert.Throws<ArgumentNullException>("config", () => new DefaultRecorder(null, _repository, logger));
        Assert.Throws<ArgumentNullException>("repository", () => new DefaultRecorder(new RecorderConfig(), null, logger));
        Assert.Throws<ArgumentNullException>("logger", () => new DefaultRecorder(new RecorderConfig(), _repository, null));
    }

    [Fact]
    public async Task SaveRecordAsync_StoresTheObjectThenRaisesSavedRecords()
    {
        var recorder = NewRecorder();
        var raised = new TaskCompletionSource<IEnumerable<Record>>();
        // TrySetResult, so a later raise does not throw on a task that has already completed.
        recorder.SavedRecords += (sender, records) => raised.TrySetResult(records);

        await recorder.SaveRecordAsync(new { Id = 7 });

        var (records, count) = await recorder.GetRecordsAsync(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        Assert.Equal(1, count);
        Assert.Equal("{\"Id\":7}", Assert.Single(records).Json);
        // The event is awaited with a timeout, so the test does not depend on it having fired by
        // the time the save returns.
        Assert.Equal("{\"Id\":7}", Assert.Single(await raised.Task.WaitAsync(Wait)).Json);
    }

    [Fact]
    public async Task SaveRecordsAsync_StoresEveryObjectAndRaisesSavedRecordsWithTheSameRecords()
    {
        var recorder = NewRecorder();
        var raised = new TaskCompletionSource<IEnumerable<Record>>();
        recorder.SavedRecords += (sender, records) => raised.TrySetResult(records);

        // A string is serialized with quotes and a number without: "1", "\"two\"", "3".
        await recorder.SaveRecordsAsync(new object[] { 1, "two", 3 });

        var (records, count) = await recorder.GetRecordsAsync(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        Assert.Equal(3, count);
        Assert.Equal(new[] { "1", "\"two\"", "3" }, Texts(records));
        var savedRecords = (await raised.Task.WaitAsync(Wait)).ToArray();
        // Matching Ids in the same order show that the event carries the stored records, with
        // their generated Ids filled in.
        Assert.Equal(records.Select(r => r.Id), savedRecords.Select(r => r.Id));
        Assert.All(savedRecords, record => Assert.NotEqual(0, record.Id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GetRecords_KeepsTheRangeAndFilterAndPages(bool obsolete)
    {
        var recorder = NewRecorder();
        var now = DateTime.Now;
        // The query range runs from now minus one hour to now. The expected results keep the
        // record at exactly minus one hour and leave out the one at now, so the start of the range
        // counts and the end does not.
        await InsertAtAsync(now.AddHours(-2), now.AddHours(-1), now.AddMinutes(-40), now.AddMinutes(-20), now);
#pragma warning disable CS0618
        Func<int, int, string, bool, Task<(IEnumerable<Record> Records, long Count)>> query = obsolete
            ? (pageIndex, pageSize, filter, isContain) => recorder.GetRecords(now.AddHours(-1), now, pageIndex, pageSize, filter, isContain)
            : (pageIndex, pageSize, filter, isContain) => recorder.GetRecordsAsync(now.AddHours(-1), now, pageIndex, pageSize, filter, isContain);
#pragma warning restore CS0618
        // Builds the JSON that InsertAtAsync stored for a given offset in minutes.
        string Text(int minutes) => $"\"{now.AddMinutes(minutes):HH:mm:ss}\"";

        var (all, allCount) = await query(0, 50, null, true);
        Assert.Equal(new[] { Text(-60), Text(-40), Text(-20) }, Texts(all));
        Assert.Equal(3, allCount);

        // An empty filter behaves like none: page 1 of size 2 holds only the third of the 3
        // matches, and the count stays 3.
        var (second, secondCount) = await query(1, 2, "", true);
        Assert.Equal(new[] { Text(-20) }, Texts(second));
        Assert.Equal(3, secondCount);

        // Removes the quotes so the filter is the bare time text inside the stored JSON.
        var filter = Text(-40).Trim('"');
        var (containing, containingCount) = await query(0, 50, filter, true);
        Assert.Equal(new[] { Text(-40) }, Texts(containing));
        Assert.Equal(1, containingCount);

        // With isContain false the result is the complement inside the range, 2 of the 3 records.
        var (others, othersCount) = await query(0, 50, filter, false);
        Assert.Equal(new[] { Text(-60), Text(-20) }, Texts(others));
        Assert.Equal(2, othersCount);
    }

    [Fact]
    public async Task GetRecordsAsync_SortsByOrderBy()
    {
        var recorder = NewRecorder();
        var now = DateTime.Now;
        // Inserted out of time order, so the store's order differs from the sorted order.
        await InsertAtAsync(now.AddMinutes(-2), now.AddMinutes(-3), now.AddMinutes(-1));

        var (newest, _) = await recorder.GetRecordsAsync(now.AddHours(-1), now, o => o.Desc(r => r.CreationTime));
        Assert.Equal(new[] { now.AddMinutes(-1), now.AddMinutes(-2), now.AddMinutes(-3) }, newest.Select(r => r.CreationTime.Value));

        // The filter leaves out the record from one minute ago, and the count of 2 shows that the
        // count applies the filter too.
        var (oldest, count) = await recorder.GetRecordsAsync(now.AddHours(-1), now, o => o.Asc(r => r.CreationTime), filter: now.AddMinutes(-1).ToString("HH:mm:ss"), isContain: false);
        Assert.Equal(new[] { now.AddMinutes(-3), now.AddMinutes(-2) }, oldest.Select(r => r.CreationTime.Value));
        Assert.Equal(2, count);
    }

    [Fact]
    public async Task Timer_PurgesRecordsOlderThanKeepTime()
    {
        // With KeepTime 60, a record stored 120 seconds ago is old enough to be purged, and one
        // saved now is not.
        var recorder = NewRecorder(new RecorderConfig { KeepTime = 60 });
        await recorder.SaveRecordAsync("new");

        // Twice, so that a timer which fires only once fails.
        for (var round = 0; round < 2; round++)
        {
            await InsertAtAsync(DateTime.Now.AddSeconds(-120));
            var waited = Stopwatch.StartNew();
            long count;
            // Polls every 100 milliseconds until only the new record is left or Wait runs out. The
            // query reads the repository directly with no time range.
            while ((count = (await _repository.GetListAsync<Record>(r => true, 0, 50)).Item2) > 1 && waited.Elapsed < Wait)
                await Task.Delay(100);
            Assert.Equal(1, count);
        }

        var (records, _) = await recorder.GetRecordsAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddMinutes(1));
        Assert.Equal("\"new\"", Assert.Single(records).Json);
    }

    [Fact]
    public async Task DisabledRecorder_StoresNothingFindsNothingAndPurgesNothing()
    {
        var recorder = NewRecorder(new RecorderConfig { EnableRecord = false, KeepTime = 60 });
        var old = DateTime.Now.AddSeconds(-120);
        // Written straight to the repository, so a row exists inside the queried range even though
        // the disabled recorder reports none.
        await InsertAtAsync(old);
        var raised = 0;
        recorder.SavedRecords += (sender, records) => Interlocked.Increment(ref raised);

        await recorder.SaveRecordAsync("one");
        await recorder.SaveRecordsAsync(new object[] { "two" });
        var (records, count) = await recorder.GetRecordsAsync(DateTime.Now.AddHours(-1), DateTime.Now.AddMinutes(1));
        Assert.Empty(records);
        Assert.Equal(0, count);

        // Longer than the purge interval: a running timer would have deleted the old record.
        await Task.Delay(1500);
        // The repository still holds exactly the old row, with its time unchanged.
        var (stored, storedCount) = await _repository.GetListAsync<Record>(r => true, 0, 50);
        Assert.Equal(1, storedCount);
        Assert.Equal(old, stored.Single().CreationTime);
        // The handler was never called by either save.
        Assert.Equal(0, raised);
    }
}
