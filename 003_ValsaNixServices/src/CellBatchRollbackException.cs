/*
 * An InvalidOperationException that carries a rolled-back flag, fixed in its constructor.
 */
namespace ValsaNix.Services;

public sealed class CellBatchRollbackException : InvalidOperationException
{
    public CellBatchRollbackException(string message, bool rolledBack) : base(message)
    {
        RolledBack = rolledBack;
    }

    public bool RolledBack { get; }
}
