/*
 * Per-study delay, timeout, run-limit and completion settings, with defaults.
 */
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;
public sealed record StudyOptions(double DelaySeconds = 0, int TimeoutSeconds = 1800, StudyCompletionOptions? Completion = null, int RunLimitSeconds = 0);
