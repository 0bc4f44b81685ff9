/*
 * Holds shared connector constants: the protocol version string and the default named pipe name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Protocol;

public static class ConnectorProtocol
{
    public const string Version = "1.0";
    public const string DefaultPipeName = "telretec.altavex.grasshopper.v1";
}
