/*
 * Immutable named study result with a key, an optional numeric value and a unit that defaults to
 * empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Protocol;

public sealed record StudyOutput(string Key, string Name, double? Value, string Unit = "");
