using System.Collections.Generic;

namespace RenriMex.ModLoader
{
    /// <summary>
    /// One provider row as the PANEL renders it: raw priority, effective value,
    /// state, note. The Overridden flag is derived here, in the loader, from the
    /// two priorities.
    /// </summary>
    public sealed class ProviderRow
    {
        public string ModId;
        public int Priority;
        public int EffectivePriority;
        public ProviderResolutionState State;
        public string Note;
        /// <summary>
        /// A provider is shown as overridden whenever its effective priority differs from its raw
        /// priority, including when the two values differ only in sign.
        /// </summary>
        public bool Overridden => EffectivePriority != Priority;
    }

    /// <summary>
    /// One capability as the PANEL renders it: the provider chain, the
    /// installed-but-unbound consumers list, and the defaulted-only marker.
    /// </summary>
    public sealed class CapabilityView
    {
        public CapabilityId Id;
        public ResolutionMode Mode;
        public string Unit;
        public string Winner;               // top Active provider id, or null
        public bool AnsweredByProvider;     // winner or count>0 (not defaulted)
        /// <summary>
        /// The three flags are set by code that builds the view and are not checked against Chain
        /// here.
        /// </summary>
        public bool DefaultOnly;            // no providers at all
        public bool Resolved;               // a pick was ever made this session
        public List<ProviderRow> Chain = new List<ProviderRow>();
        public List<string> Consumers = new List<string>();
    }

    /// <summary>An event with >=1 publisher or subscriber this session.</summary>
    public sealed class EventRow
    {
        public string Event;
        public List<string> Publishers = new List<string>();
        public List<string> Subscribers = new List<string>();
    }
}
