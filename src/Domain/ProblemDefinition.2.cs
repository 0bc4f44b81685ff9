namespace Telretec.AltaVex.Domain;

/// <summary>
/// Integer, Ordinal and Categorical variables use bounds or choices as set on the decision variable
/// component.
/// </summary>
public enum VariableType { Continuous, Integer, Ordinal, Categorical, Boolean }
public enum ObjectiveDirection { Minimize, Maximize, Target }
