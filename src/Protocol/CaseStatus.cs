/*
 * Defines four case outcomes: completed, failed, timed out and interrupted.
 */
using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Protocol;

public enum CaseStatus { Completed, Failed, TimedOut, Interrupted }
