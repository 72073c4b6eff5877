namespace VelsaNia.Engine.Repository;

/// <summary>
/// Chyba při práci s repozitářem záloh.
/// </summary>
public class RepositoryException : Exception
{
    /// <summary>
    /// The inner exception is optional and is passed on to the base exception unchanged.
    /// </summary>
    public RepositoryException(string message, Exception? inner = null) : base(message, inner) { }
}
