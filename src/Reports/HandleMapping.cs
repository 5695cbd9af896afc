namespace Reports
{
    /// <summary>
    /// The copies made from one entity.
    /// </summary>
    internal sealed class HandleMapping<TEntityId, TCreated>
    {
        public HandleMapping(TEntityId entityId, TCreated created)
        {
            this.entityId = entityId;
            this.created = created;
        }

        public TEntityId entityId { get; }

        public TCreated created { get; }
    }
}
