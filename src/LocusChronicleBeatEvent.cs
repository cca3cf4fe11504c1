namespace RenriMex.ModLoader
{
    /// <summary>Raised for one chronicle beat of a given kind and importance.</summary>
    public sealed class LocusChronicleBeatEvent
    {
        public string Kind;
        public float Importance;

        /// <summary>
        /// Kind stays null and Importance zero until assigned.
        /// </summary>
        public LocusChronicleBeatEvent()
        {
        }

        public LocusChronicleBeatEvent(string kind, float importance)
        {
            Kind = kind;
            Importance = importance;
        }
    }
}
