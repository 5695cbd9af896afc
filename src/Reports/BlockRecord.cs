/*
 * Carries four values of caller-chosen types, set once by the constructor and then only read
 * through get-only properties; no value is checked, so nulls pass through.
 */
namespace Reports
{
    /// <summary>
    /// A new block definition.
    /// </summary>
    internal sealed class BlockRecord<TSuccess, TBlockName, TEntitiesAdded, TAttrDefsAdded>
    {
        public BlockRecord(TSuccess success, TBlockName blockName, TEntitiesAdded entitiesAdded, TAttrDefsAdded attrDefsAdded)
        {
            this.success = success;
            this.blockName = blockName;
            this.entitiesAdded = entitiesAdded;
            this.attrDefsAdded = attrDefsAdded;
        }

        public TSuccess success { get; }

        public TBlockName blockName { get; }

        public TEntitiesAdded entitiesAdded { get; }

        public TAttrDefsAdded attrDefsAdded { get; }
    }
}
