/*
 * Holds one verification finding: its kind, where it occurred and detail text.
 */
namespace VelsaNia.Engine.Repository;

public sealed record VerifyProblem(VerifyProblemKind Kind, string Where, string Detail);
