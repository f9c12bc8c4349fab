using System.IO.Pipes;
using System.Text;
using EVTAREL.Discuss;
using Xunit;

namespace EVTAREL.Discuss.Tests.Discuss.App;

public class InstanceIpcTests
{
    [Fact]
    public async Task Scheduler_sign_in_and_task_selection_reach_the_running_instance_over_its_pipe()
    {
        // The running Discuss listens on its instance pipe; the Scheduler writes "LOGIN:" with no
        // terminator and closes, a second Discuss start forwards its task argument the same way.
        var pipeName = "EVTAREL_Discuss_IPC_test_" + Guid.NewGuid().ToString("N")[..12];
        var received = new List<DiscussPipeCommand>();
        var handled = new SemaphoreSlim(0);
        var server = Task.Run(async () =>
        {
            // There are two rounds, one for each sender. Each round creates a single-instance
            // pipe, reads one message and disposes the pipe before parsing, so the next connection
            // needs a new instance.
            for (var i = 0; i < 2; i++)
            {
                string message;
                await using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    await pipe.WaitForConnectionAsync();
                    message = await DiscussInstanceIpc.ReadMessageAsync(pipe, CancellationToken.None);
                }
                received.Add(DiscussInstanceIpc.ParseMessage(message));
                handled.Release();
            }
        });

        using (var scheduler = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
        {
            await scheduler.ConnectAsync(5000);
            var bytes = Encoding.UTF8.GetBytes("LOGIN:");
            // ReadMessageAsync must end the message when this client closes, and a bare LOGIN:
            // with no name after it still parses as a login.
            await scheduler.WriteAsync(bytes);
        }

        // The second start comes after the first message was handled (off Windows a client could
        // otherwise reach the instance that is closing).
        Assert.True(await handled.WaitAsync(5000));
        var secondStart = DiscussInstanceIpc.ParseCommandLine(new[] { "--project=C:\\Jobs\\Tower|A.mpp", "--task-id=42", "--wbs=1.2", "--task-name=Pour | slab" });
        foreach (var message in DiscussInstanceIpc.BuildForwardMessages(secondStart))
            Assert.True(DiscussInstanceIpc.TrySend(message, pipeName, 5000));
        // WaitAsync throws TimeoutException if both messages have not arrived within ten seconds,
        // so a lost message fails the test instead of hanging it.
        await server.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(DiscussPipeCommandKind.Login, received[0].Kind);
        Assert.Equal(DiscussPipeCommandKind.OpenTask, received[1].Kind);
        var target = received[1].Target!;
        // After the round trip, the pipe inside the project path has become a space, while the one
        // in the task name comes through intact.
        Assert.Equal(("C:\\Jobs\\Tower A.mpp", "42", "1.2", "Pour | slab"), (target.ProjectFile, target.TaskId, target.Wbs, target.TaskName));
        Assert.True(target.ShouldActivate);
    }

    [Fact]
    public void Installer_autostart_starts_in_the_tray_and_a_second_autostart_forwards_nothing()
    {
        var options = DiscussInstanceIpc.ParseCommandLine(new[] { "--minimized" });
        Assert.True(options.StartMinimized);
        Assert.Null(options.Target);
        Assert.Empty(DiscussInstanceIpc.BuildForwardMessages(options));

        // A plain second start only brings the running window forward.
        Assert.Equal(new[] { DiscussInstanceIpc.ActivateMessage }, DiscussInstanceIpc.BuildForwardMessages(DiscussInstanceIpc.ParseCommandLine(Array.Empty<string>())));
    }

    [Fact]
    public void Command_line_target_keeps_the_last_duplicate_and_a_link_carries_its_query_but_no_trace()
    {
        // Option names match regardless of case and a later duplicate replaces an earlier one, so
        // --TASK-ID=1 followed by --task-id=2 gives task 2.
        var cli = DiscussInstanceIpc.ParseCommandLine(new[] { "--TASK-ID=1", "--task-id=2", "--thread-id=T9", "--account=ana", "--draft=Site update?", "--minimized", "--perf-trace" });
        Assert.Equal(("2", "T9", "ana", "Site update?"), (cli.Target!.TaskId, cli.Target.ThreadId, cli.Target.AccountUsername, cli.Target.DraftPrompt));
        // With --minimized beside a target, the target does not ask to raise the window and
        // carries StartMinimized instead.
        Assert.False(cli.Target.ShouldActivate);
        Assert.True(cli.Target.StartMinimized);
        Assert.Equal(new[] { DiscussInstanceIpc.PerfTraceMessage, DiscussInstanceIpc.BuildOpenTaskMessage(cli.Target) }, DiscussInstanceIpc.BuildForwardMessages(cli));

        var link = DiscussInstanceIpc.ParseCommandLine(new[] { "evtarel-discuss://open?project=Tower.mpp&task=7&name=Pour%20slab", "--perf-trace" });
        Assert.True(link.IsExternalUri);
        // For a launch link the --perf-trace flag is not taken up, and the query value Pour%20slab
        // arrives decoded as Pour slab.
        Assert.False(link.PerfTrace);
        Assert.Equal(("Tower.mpp", "7", "Pour slab", true), (link.Target!.ProjectFile, link.Target.TaskId, link.Target.TaskName, link.Target.IsExternalUri));

        // A web address is not a launch link.
        Assert.Null(DiscussInstanceIpc.ParseCommandLine(new[] { "https://example.com/?project=x" }).Target);
    }

    /// <summary>
    /// Command words match case-sensitively, and the five-field OPEN_TASK is refused. The two
    /// ten-field messages differ only in the fifth field (%%% against empty) and the eighth (1
    /// against 0), and only the second is accepted.
    /// </summary>
    [Theory]
    [InlineData("LOGOUT", DiscussPipeCommandKind.Logout)]
    [InlineData("LOGIN:ana", DiscussPipeCommandKind.Login)]
    [InlineData("ACTIVATE", DiscussPipeCommandKind.Activate)]
    [InlineData("logout", DiscussPipeCommandKind.Unknown)]
    [InlineData("OPEN_TASK|a|b|c|", DiscussPipeCommandKind.Unknown)]
    [InlineData("OPEN_TASK|a|b|c|%%%|||1||0", DiscussPipeCommandKind.Unknown)]
    [InlineData("OPEN_TASK|a|b|c||||0||0", DiscussPipeCommandKind.OpenTask)]
    public void Pipe_messages_are_told_apart_and_malformed_targets_are_refused(string message, DiscussPipeCommandKind kind)
    {
        Assert.Equal(kind, DiscussInstanceIpc.ParseMessage(message).Kind);
    }

    [Fact]
    public async Task An_oversized_message_is_read_only_up_to_the_limit()
    {
        // The stream holds zero bytes, twice the limit; the read stops at MaxMessageBytes instead
        // of consuming the whole stream.
        using var stream = new MemoryStream(new byte[DiscussInstanceIpc.MaxMessageBytes * 2]);
        var text = await DiscussInstanceIpc.ReadMessageAsync(stream, CancellationToken.None);
        Assert.Equal(DiscussInstanceIpc.MaxMessageBytes, text.Length);
    }
}
