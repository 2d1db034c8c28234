/*
 * Checks that a record's JSON writes byte arrays as numbers and leaves CJK text and angle brackets
 * unescaped, and that ToString puts the creation time first.
 */
using System;
using Xunit;

namespace Garretor.Recorders.Tests;

public class RecordTests
{
    [Fact]
    public void Record_WritesBytesAsNumbersAndTextUnescaped()
    {
        var record = new Record(new { Data = new byte[] { 1, 2, 255 }, Text = "温度<过高>" })
        {
            CreationTime = new DateTime(2026, 12, 14, 8, 5, 9)
        };

        Assert.Equal("{\"Data\":[1,2,255],\"Text\":\"温度<过高>\"}", record.Json);
        Assert.Equal("2026-12-14 08:05:09 数据:" + record.Json, record.ToString());
    }
}
