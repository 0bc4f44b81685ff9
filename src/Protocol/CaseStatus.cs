using System.Text.Json.Serialization;
using DomainEvaluationStatus = Telretec.AltaVex.Domain.EvaluationStatus;
using DomainObjectiveDirection = Telretec.AltaVex.Domain.ObjectiveDirection;
using DomainVariableType = Telretec.AltaVex.Domain.VariableType;

namespace Telretec.AltaVex.Protocol;

/// <summary>
/// Status values carried over the connector, a narrower set than the domain EvaluationStatus.
/// </summary>
public enum CaseStatus { Completed, Failed, TimedOut, Interrupted }
