/*
 * Holds three values of unconstrained types, set once by the constructor; the parameter order is
 * success, newName, then oldName.
 */
namespace Reports
{
    /// <summary>
    /// A renamed table record.
    /// </summary>
    internal sealed class RenameRecord<TSuccess, TNewName, TOldName>
    {
        public RenameRecord(TSuccess success, TNewName newName, TOldName oldName)
        {
            this.success = success;
            this.newName = newName;
            this.oldName = oldName;
        }

        public TSuccess success { get; }

        public TNewName newName { get; }

        public TOldName oldName { get; }
    }
}
