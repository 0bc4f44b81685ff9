/*
 * Four immutable records: host process id with two file paths, project id with folder, a keyed
 * model part with hash, and a binding.
 */
namespace Telretec.AltaVex.Protocol;

public sealed record StudyCompletionReady(
    int HostProcessId,
    string RhinoFile,
    string GrasshopperFile);

public sealed record StudyProjectLink(
    Guid ProjectId,
    string Folder);

public sealed record StudyModelPart(
    string Key,
    string Name,
    string Hash);

/// <summary>
/// Nests the whole project link beside a fingerprint string instead of repeating its fields.
/// </summary>
public sealed record StudyProjectBinding(
    StudyProjectLink Project,
    string Fingerprint);
