/*
 * Drives StudyCompletion with a recording fake to fix the order of steps after a study ends: save
 * model copies, count down, close the host by process id, then shut down. Each completion action
 * runs only its own subset of these steps. Before anything runs, the session must be Completed
 * with no failed cases, and closing the host requires saving. A host that does not return a usable
 * process id from saving stops the run just before closing.
 */
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;
using Xunit;

namespace Telretec.AltaVex.Tests.Core;

public class StudyCompletionTests
{
    /// <summary>
    /// host is the process id handed back by saving; null makes saving return nothing, and 0 stands
    /// for an unusable id.
    /// </summary>
    sealed class Actions(int? host = 4242) : IStudyCompletionActions
    {
        /// <summary>
        /// The tests assert this exact sequence, so every fake action appends to it.
        /// </summary>
        public readonly List<string> Calls = [];
        Task Record(string call) { Calls.Add(call); return Task.CompletedTask; }
        public Task<StudyCompletionReady> SaveModelsAsync(string folder, string fingerprint, bool closingHost, CancellationToken token)
        {
            Calls.Add($"save {folder} {fingerprint} closing={closingHost}");
            // Returning null here models a host that never confirmed the save.
            return Task.FromResult(host is int id ? new StudyCompletionReady(id, "model.3dm", "definition.gh") : null);
        }
        public Task CloseHostAsync(int processId, CancellationToken token) => Record($"close {processId}");
        public Task ShutdownAsync(CancellationToken token) => Record("shutdown");
        public Task Countdown(int seconds, CancellationToken token) => Record($"countdown {seconds}");
    }

    /// <summary>
    /// The session's completion options choose the action, and state and failed feed the refusal
    /// rules. The fake's own Countdown is passed in so the countdown is recorded too.
    /// </summary>
    static Task Complete(Actions actions, CompletionAction action, bool save = true, string state = "Completed", long failed = 0)
    {
        var session = Studies.Session("Tower") with { Options = new(Completion: new(save, action)), State = state, Failed = failed };
        return new StudyCompletion(actions).ExecuteAsync(session, "results", actions.Countdown, CancellationToken.None);
    }

    [Fact]
    public async Task ShutdownSavesCopiesCountsDownClosesTheHostThenShutsDown()
    {
        var actions = new Actions();
        await Complete(actions, CompletionAction.ShutdownWindows);
        // Saving reports closing=True because the host will close. The host is closed only after
        // the 30-second countdown, and shutdown comes last.
        Assert.Equal(new[] { "save results fp closing=True", "countdown 30", "close 4242", "shutdown" }, actions.Calls);
    }

    [Fact]
    public async Task EachActionRunsOnlyItsOwnSteps()
    {
        var keep = new Actions();
        await Complete(keep, CompletionAction.KeepOpen);
        // KeepOpen saves with closing=False and skips the countdown entirely.
        Assert.Equal(new[] { "save results fp closing=False" }, keep.Calls);

        var desktop = new Actions();
        // Failed cases do not block CloseDesktop, and with saving off it only counts down.
        await Complete(desktop, CompletionAction.CloseDesktop, save: false, failed: 2);
        Assert.Equal(new[] { "countdown 30" }, desktop.Calls);

        var rhino = new Actions();
        await Complete(rhino, CompletionAction.CloseRhino);
        Assert.Equal(new[] { "save results fp closing=True", "countdown 30", "close 4242" }, rhino.Calls);
    }

    [Fact]
    public async Task RefusesUnfinishedOrFailedStudiesAndHostsThatDidNotConfirm()
    {
        var refused = new Actions();
        // The state is matched case-sensitively, so "completed" is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Complete(refused, CompletionAction.KeepOpen, state: "completed"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Complete(refused, CompletionAction.CloseRhino, failed: 1));
        // Closing the host without saved copies is refused as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => Complete(refused, CompletionAction.CloseRhino, save: false));
        // Every refusal above happens before any step runs.
        Assert.Empty(refused.Calls);

        foreach (var unconfirmed in new[] { new Actions(host: 0), new Actions(host: null) })
        {
            // An unconfirmed host id surfaces only after saving and the countdown have already
            // run, just before closing.
            await Assert.ThrowsAsync<InvalidDataException>(() => Complete(unconfirmed, CompletionAction.ShutdownWindows));
            Assert.Equal(new[] { "save results fp closing=True", "countdown 30" }, unconfirmed.Calls);
        }
    }
}
