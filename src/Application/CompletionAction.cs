/*
 * Enumerates four actions, from keeping everything open to shutting down Windows.
 */
namespace Telretec.AltaVex.Application;

public enum CompletionAction
{
    KeepOpen,
    CloseDesktop,
    CloseRhino,
    ShutdownWindows
}
