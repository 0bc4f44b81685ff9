/*
 * Runs the post-study actions: it may save models, then after a countdown it can close the host
 * and shut down the machine. Cancellation is checked between steps, and closing relies on the
 * process id returned by the save.
 */
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;
public sealed record StudyCompletionOptions(bool SaveModels = false, CompletionAction Action = CompletionAction.KeepOpen);
public sealed class StudyCompletion
{
    private readonly IStudyCompletionActions _actions;
    public StudyCompletion(IStudyCompletionActions actions) => _actions = actions;
    public async Task ExecuteAsync(StudySession session, string folder, Func<int, CancellationToken, Task> countdown, CancellationToken token)
    {
        StudyValidation.Options(session.Options);
        if (session.State != "Completed") throw new InvalidOperationException("Completion actions require a fully completed study.");
        var options = session.Options.Completion ?? new StudyCompletionOptions();
        // Failed cases block only closing and shutdown, so KeepOpen still goes on to the optional
        // save.
        if (session.Failed > 0 && (options.Action is CompletionAction.CloseRhino or CompletionAction.ShutdownWindows))
            throw new InvalidOperationException("Some cases failed. Automatic Rhino closure and shutdown were skipped; review the results.");
        StudyCompletionReady? ready = null;
        if (options.SaveModels) ready = await _actions.SaveModelsAsync(folder, session.Schema.Fingerprint, options.Action is CompletionAction.CloseRhino or CompletionAction.ShutdownWindows, token);
        token.ThrowIfCancellationRequested();
        if (options.Action == CompletionAction.KeepOpen) return;
        await countdown(30, token); token.ThrowIfCancellationRequested();
        if (options.Action is CompletionAction.CloseRhino or CompletionAction.ShutdownWindows)
        {
            // Closing needs a confirmed save. CloseRhino or ShutdownWindows with SaveModels false
            // therefore always throws here, after the countdown.
            if (ready is null || ready.HostProcessId <= 0) throw new InvalidDataException("Host did not confirm saved models.");
            await _actions.CloseHostAsync(ready.HostProcessId, token);
        }
        token.ThrowIfCancellationRequested();
        // Shutdown runs only after the host close call has returned.
        if (options.Action == CompletionAction.ShutdownWindows) await _actions.ShutdownAsync(token);
    }
}
