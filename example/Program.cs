/*
 * Stores three anonymous objects through a recorder that writes to a fresh SQLite file in the temp
 * folder, and waits until its SavedRecords handler has run twice. It then prints the last hour's
 * records four ways: all of them, those whose JSON contains a substring, those whose JSON does
 * not, and all of them newest first.
 */
using Garretor.Recorders;
using Garretor.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

var file = Path.Combine(Path.GetTempPath(), "recorders-example.db");
// Clears the file from an earlier run so that the counts printed below cover this run only.
File.Delete(file);
var repository = new SqliteRepository($"Data Source={file}");
var config = new RecorderConfig { Name = "Example", KeepTime = 3600 };
var recorder = new DefaultRecorder(config, repository, NullLogger<DefaultRecorder>.Instance);

// Set to two because there are two save calls below.
using var saved = new CountdownEvent(2);
recorder.SavedRecords += (sender, records) =>
{
    foreach (var record in records)
        Console.WriteLine($"saved: {record}");
    saved.Signal();
};

await recorder.SaveRecordAsync(new { Device = "泵1", Temperature = 71.5, Raw = new byte[] { 1, 2, 255 } });
await recorder.SaveRecordsAsync(new object[]
{
    new { Device = "泵2", Temperature = 64.0 },
    new { Device = "阀门", Open = true }
});
// Blocks until both signals arrive, so the saved lines are printed before the query results.
saved.Wait();

// The end of the range is one second ahead, so records saved a moment ago fall before it.
var to = DateTime.Now.AddSeconds(1);
var from = to.AddHours(-1);
Print("all records of the last hour", await recorder.GetRecordsAsync(from, to));
Print("records that contain 泵", await recorder.GetRecordsAsync(from, to, filter: "泵"));
Print("records that do not contain 泵", await recorder.GetRecordsAsync(from, to, filter: "泵", isContain: false));
// Id breaks ties between records that have the same CreationTime.
Print("all records, newest first", await recorder.GetRecordsAsync(from, to, o => o.Desc(r => r.CreationTime).Desc(r => r.Id)));

static void Print(string title, (IEnumerable<Record> Records, long Count) page)
{
    Console.WriteLine($"{title} ({page.Count}):");
    foreach (var record in page.Records)
        Console.WriteLine($"  {record}");
}
