/*
 * Pairs a project id with its path as a value type.
 */
namespace TALDAREN.Data.Stressing;

public readonly record struct ProjectIdentity(string ProjectId, string ProjectPath);
