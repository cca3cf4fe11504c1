namespace RenriMex.ModLoader
{
    /// <summary>Raised when the ascension clock crosses into a new band.</summary>
    public sealed class LocusAscensionThresholdEvent
    {
        public int Band;
        public float Clock;

        /// <summary>
        /// Band and Clock stay zero until assigned.
        /// </summary>
        public LocusAscensionThresholdEvent()
        {
        }

        public LocusAscensionThresholdEvent(int band, float clock)
        {
            Band = band;
            Clock = clock;
        }
    }
}
