/*
 * Lists the five kinds of problem a repository verification can report.
 */
namespace VelsaNia.Engine.Repository;

public enum VerifyProblemKind
{
    BrokenSnapshot,
    MissingBlock,
    MissingPack,
    BrokenBlock,
    DamagedIndex
}
