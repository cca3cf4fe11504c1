/*
 * Holds the details of one completed captive sale in public mutable fields. The empty constructor
 * lets the fields be set after creation, and the other constructor sets all four at once.
 */
namespace RenriMex.ModLoader
{
    /// <summary>Raised when a captive has been sold to a faction.</summary>
    public sealed class CaptiveSaleCompletedEvent
    {
        public string PawnName;
        public string BuyerFaction;
        public int CreditsGained;
        public int ReputationDelta;

        public CaptiveSaleCompletedEvent()
        {
        }

        public CaptiveSaleCompletedEvent(string pawnName, string buyerFaction, int creditsGained, int reputationDelta)
        {
            PawnName = pawnName;
            BuyerFaction = buyerFaction;
            CreditsGained = creditsGained;
            ReputationDelta = reputationDelta;
        }
    }
}
