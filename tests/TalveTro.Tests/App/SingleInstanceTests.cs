/*
 * Checks that two SingleInstance objects sharing one GUID resolve into a first and a second
 * instance, and that a command line passed by the second arrives through the first's
 * ArgumentsReceived event.
 */
using System;
using System.Threading.Tasks;
using TalveTro.App;
using Xunit;

namespace TalveTro.Tests.App;

public class SingleInstanceTests
{
    [Fact]
    public async Task SecondInstance_HandsItsCommandLine_ToTheFirst()
    {
        // A new GUID keeps other tests and processes from sharing this instance pair.
        var id = Guid.NewGuid();
        using var first = new SingleInstance(id);
        using var second = new SingleInstance(id);
        // Running continuations asynchronously keeps the awaiting test off the thread that raises
        // the event.
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.ArgumentsReceived += (_, e) => received.TrySetResult(e.Args);
        first.ListenForArgumentsFromSuccessiveInstances();

        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);
        Assert.True(second.PassArgumentsToFirstInstance(new[] { "TALVETRO.exe", "vpn://home/?code=9F3A61C2D4&state=x" }));
        // The ten-second limit makes a lost hand-off fail instead of hanging.
        Assert.Equal(new[] { "TALVETRO.exe", "vpn://home/?code=9F3A61C2D4&state=x" }, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
