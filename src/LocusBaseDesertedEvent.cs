namespace RenriMex.ModLoader
{
    /// <summary>Raised when a faction base in a region has been deserted.</summary>
    public sealed class LocusBaseDesertedEvent
    {
        public string FactionDefName;
        public string RegionId;

        /// <summary>
        /// Both fields stay null until assigned.
        /// </summary>
        public LocusBaseDesertedEvent()
        {
        }

        public LocusBaseDesertedEvent(string factionDefName, string regionId)
        {
            FactionDefName = factionDefName;
            RegionId = regionId;
        }
    }
}
