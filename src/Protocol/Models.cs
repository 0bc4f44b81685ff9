/*
 * Message records for registering an experiment's problem and asking for evaluation of a
 * candidate's named values.
 */
using Telretec.AltaVex.Domain;
namespace Telretec.AltaVex.Protocol;
public sealed record RegisterProblemMessage(Guid ExperimentId, ProblemDefinition Problem, string DocumentName, string DocumentHash);
public sealed record EvaluateCandidateMessage(Guid ExperimentId, Guid CandidateId, IReadOnlyDictionary<string,object> Values);
