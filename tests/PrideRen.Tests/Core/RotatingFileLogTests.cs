/*
 * Exercises RotatingFileLog in a temporary directory for each test. The tests cover masking of the
 * user name, size-based rotation of app.log into numbered files, and the bounded in-memory list
 * Recent, which they read newest first.
 */
using PrideRen.Core.Services;

namespace PrideRen.Tests.Core;

public sealed class RotatingFileLogTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("log").FullName;

    private string Current => Path.Combine(directory, "app.log");

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void The_user_name_is_masked_in_memory_and_in_the_file()
    {
        var log = new RotatingFileLog(directory);
        // Because the name is upper-cased, masking has to match regardless of case, unless the
        // account name is already all capitals.
        var name = Environment.UserName.ToUpperInvariant();

        log.Information("Area", $"[{name}]");
        log.Error("Area", "failed", new InvalidOperationException($"({name})"));

        // Recent is newest first, so index 1 is the Information entry and index 0 is the Error,
        // whose message includes the exception text.
        Assert.Equal("[<user>]", log.Recent[1].Message);
        Assert.Contains("(<user>)", log.Recent[0].Message);
        var text = File.ReadAllText(Current);
        Assert.Contains("\tINFO\tArea\t[<user>]", text);
        Assert.Contains("System.InvalidOperationException: (<user>)", text);
        Assert.DoesNotContain($"[{name}]", text);
        Assert.DoesNotContain($"({name})", text);
    }

    [Fact]
    public void A_full_file_rotates_on_the_next_write_and_five_old_files_are_kept()
    {
        var log = new RotatingFileLog(directory);
        // Seven entries of about a million characters each. Each write after the first finds the
        // file full and rotates it. The result is entry 6 in app.log, 5 in app.log.1 and so on
        // down to 1 in app.log.5, with entry 0 dropped.
        var filler = new string('x', 1_000_000);

        for (var index = 0; index < 7; index++)
            log.Information("Area", index + filler);

        Assert.Contains("\t6xxx", File.ReadAllText(Current));
        Assert.Contains("\t5xxx", File.ReadAllText(Current + ".1"));
        Assert.Contains("\t1xxx", File.ReadAllText(Current + ".5"));
        Assert.False(File.Exists(Current + ".6"));
    }

    [Fact]
    public void Memory_keeps_the_newest_hundred_entries_newest_first_even_when_the_file_cannot_be_written()
    {
        // A plain file is passed as the directory, so the log file cannot be created. Logging must
        // still not throw, and memory must still fill.
        var blocked = Path.Combine(directory, "file");
        File.WriteAllText(blocked, "");
        var log = new RotatingFileLog(blocked);

        for (var index = 0; index < 105; index++)
            log.Information("Area", index.ToString());

        // Of the 105 entries, the oldest five (0 to 4) are gone, leaving 104 first and 5 last.
        Assert.Equal(100, log.Recent.Count);
        Assert.Equal("104", log.Recent[0].Message);
        Assert.Equal("5", log.Recent[^1].Message);
    }
}
