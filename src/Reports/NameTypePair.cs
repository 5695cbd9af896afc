/*
 * Pairs two values of unconstrained types, fixed by the constructor and then only read.
 */
namespace Reports
{
    /// <summary>
    /// One purge item.
    /// </summary>
    internal sealed class NameTypePair<TName, TType>
    {
        public NameTypePair(TName name, TType type)
        {
            this.name = name;
            this.type = type;
        }

        public TName name { get; }

        public TType type { get; }
    }
}
