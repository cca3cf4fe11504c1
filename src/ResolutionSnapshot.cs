/*
 * Builds a read-only report of how the broker resolves each registered capability, and renders it
 * as text. Capture visits capabilities in case-insensitive id order and ranks each one's providers
 * into a chain. It then takes the recorded winner, or predicts one, and adds consumers, event
 * channels, works-better-with pairs, reconciliation diagnostics and save notices from the static
 * registries. Render only formats what Capture stored, so it must run on a captured snapshot to
 * show current state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenriMex.ModLoader;

/// <summary>
/// The inspectable state snapshot: per-capability resolution chain/winner/mode/unit,
/// per-event publisher/subscriber lists, the relationship layer (works-better-with), reconciliation,
/// and save status. Built fresh each capture so it always reflects the current session.
/// </summary>
public sealed class ResolutionSnapshot
{
    /// <summary>
    /// One view per registered capability, in the same case-insensitive id order Capture visits
    /// them in.
    /// </summary>
    public List<CapabilityView> Capabilities = new();
    public List<EventRow> Events = new();
    public List<BetterWith> BetterWith = new();
    public List<string> Diagnostics = new();
    /// <summary>Pinned-provider floor-path notices from this session.</summary>
    public List<string> SaveNotices = new();

    /// <summary>
    /// Reads the broker and the registries, but only writes to the new snapshot it returns.
    /// </summary>
    public static ResolutionSnapshot Capture(WorldStateBroker broker)
    {
        var snap = new ResolutionSnapshot();
        foreach (var id in broker.RegisteredCapabilities().OrderBy(c => c.ToString(), StringComparer.OrdinalIgnoreCase))
        {
            broker.TryGetCapabilityInfo(id, out var mode, out var unit);
            var view = new CapabilityView { Id = id, Mode = mode, Unit = unit };
            var providers = broker.DescribeProviders(id).ToList();
            // Any mode other than Aggregate is ranked as a single-winner chain.
            if (mode != ResolutionMode.Aggregate)
            {
                // Effective priority ranks; link order is a last-resort tiebreak.
                providers.Sort((a, b) =>
                {
                    // Sorts by descending effective priority. For example, A(pri 10, load 3) and
                    // B(pri 10, load 1) order as B then A, and C(pri 20) goes before both.
                    int c = b.EffectivePriority.CompareTo(a.EffectivePriority);
                    return c != 0 ? c : a.LoadOrder.CompareTo(b.LoadOrder);
                });
                // Only the first provider that is enabled and not circuit-broken can win. Disabled
                // rows above it do not take the win: [X disabled 50, Y 30, Z 10] gives X
                // DisabledByUser, Y Active, Z Dormant.
                bool winnerSet = false;
                foreach (var p in providers)
                {
                    ProviderResolutionState state;
                    string note;
                    if (!p.Enabled) { state = ProviderResolutionState.DisabledByUser; note = "disabled by user"; }
                    else if (ModFault.IsDisabled(p.ModId)) { state = ProviderResolutionState.CircuitBroken; note = "circuit-broken"; }
                    else if (!winnerSet) { state = ProviderResolutionState.Active; note = "winning"; winnerSet = true; }
                    else { state = ProviderResolutionState.Dormant; note = "lower priority"; }
                    view.Chain.Add(Row(p, state, note));
                }
            }
            else // Aggregate
            {
                // OrderByDescending is stable, so providers with equal priority keep
                // DescribeProviders order; there is no load-order tiebreak here.
                foreach (var p in providers.OrderByDescending(p => p.EffectivePriority))
                {
                    ProviderResolutionState state;
                    string note;
                    if (!p.Enabled) { state = ProviderResolutionState.DisabledByUser; note = "disabled by user"; }
                    else if (ModFault.IsDisabled(p.ModId)) { state = ProviderResolutionState.CircuitBroken; note = "circuit-broken"; }
                    else { state = ProviderResolutionState.Active; note = "contributing"; }
                    view.Chain.Add(Row(p, state, note));
                }
            }

            // An empty chain also counts as DefaultOnly, so a capability with no providers reports
            // the loader default as answering.
            view.DefaultOnly = !view.Chain.Any(r => r.State == ProviderResolutionState.Active);

            // Winner: for Exclusive, the answer sticks; for Aggregate, "composed".
            if (broker.TryGetResolution(id, out var winnerId, out var byProvider))
            {
                // A recorded resolution overrides the predicted winner, even when the chain has no
                // Active row.
                view.Winner = winnerId;
                view.AnsweredByProvider = byProvider;
                view.Resolved = true;   // was actually queried this run
            }
            else
            {
                var active = view.Chain.FirstOrDefault(r => r.State == ProviderResolutionState.Active);
                // Without a recorded resolution the winner is predicted: the loader default when
                // nothing is Active, "composed" for Aggregate, and otherwise the top Active
                // provider in the Exclusive chain.
                view.Winner = view.DefaultOnly || active == null
                    ? ModFault.CoreId
                    : mode == ResolutionMode.Aggregate ? "composed" : active.ModId;
                // With no recorded answer, a provider is assumed to answer whenever some row is
                // Active.
                view.AnsweredByProvider = !view.DefaultOnly;
                view.Resolved = false;   // provider available, just not queried this run
            }

            // Consumers are looked up by the capability's family, not by its full id.
            view.Consumers = ModCapabilityRegistry.ConsumersOf(id.Family).ToList();
            snap.Capabilities.Add(view);
        }

        foreach (var ev in ModCapabilityRegistry.AllEvents())
        {
            snap.Events.Add(new EventRow
            {
                Event = ev,
                Publishers = ModCapabilityRegistry.PublishersOf(ev).ToList(),
                Subscribers = ModCapabilityRegistry.SubscribersOf(ev).ToList(),
            });
        }

        // Each of these assignments replaces its list wholesale instead of appending to it.
        snap.BetterWith = ModCapabilityRegistry.ComputeBetterWith();
        snap.Diagnostics = ModCapabilityRegistry.Reconcile(broker);
        snap.SaveNotices = BrokerSaveDiagnostics.Notices.ToList();
        return snap;
    }

    public string Render()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== RenriMex World-State Broker — Resolution ===");
        sb.AppendLine($"{Capabilities.Count} capability(ies), {Events.Count} event channel(s).");
        sb.AppendLine();

        foreach (var cap in Capabilities)
        {
            // The unit suffix is left out when the unit is null or empty.
            var unitNote = string.IsNullOrEmpty(cap.Unit) ? "" : $", unit={cap.Unit}";
            sb.AppendLine($"{cap.Id}   [{cap.Mode.ToString().ToUpperInvariant()}{unitNote}]");
            sb.AppendLine(cap.Mode == ResolutionMode.Aggregate ? "  contributions (all composed):" : "  resolution chain (top wins):");
            foreach (var r in cap.Chain)
            {
                // ✔ marks an Active Aggregate contributor and ▣ the Exclusive winner; the others mark
                // broken, user-disabled and dormant rows.
                var mark = r.State == ProviderResolutionState.Active
                    ? (cap.Mode == ResolutionMode.Aggregate ? "  ✔ " : "  ▣ ")
                    : r.State == ProviderResolutionState.CircuitBroken ? "  ✖ "
                    : r.State == ProviderResolutionState.DisabledByUser ? "  ⊘ " : "  ▤ ";
                // Only the Exclusive winner gets the arrow label; Aggregate contributors and
                // non-Active rows show their note, e.g. "(contributing)" or "(lower priority)".
                var label = r.State == ProviderResolutionState.Active && cap.Mode != ResolutionMode.Aggregate ? "  ◀ winning" : $"  ({r.Note})";
                // Show effective priority, and the declared value when it was overridden.
                var pri = r.EffectivePriority != r.Priority
                    ? $"pri {r.Priority}→{r.EffectivePriority}" : $"pri {r.EffectivePriority,4}";
                // The mod id is padded left-aligned to 24 columns and the priority text to 14,
                // which keeps the state column aligned.
                sb.AppendLine($"{mark}{r.ModId,-24} {pri,-14} {StateLabel(r.State)}{label}");
            }
            // The loader-default row always closes the chain at priority 0. It reads "ANSWERING"
            // only when no provider row is Active.
            sb.AppendLine($"  ▤ (loader default)       pri    0   {(cap.DefaultOnly ? "ANSWERING (default-only)" : "floor")}");
            if (cap.Consumers.Count > 0) sb.AppendLine("  consumers: " + string.Join(", ", cap.Consumers));
            sb.AppendLine();
        }

        // The events section is left out entirely when there are no channels, whereas the sections
        // below always print.
        if (Events.Count > 0)
        {
            sb.AppendLine("--- Events ---");
            foreach (var e in Events)
                sb.AppendLine($"  {e.Event}: publishers=[{string.Join(", ", e.Publishers)}] subscribers=[{string.Join(", ", e.Subscribers)}]");
            sb.AppendLine();
        }

        sb.AppendLine("--- Works better with (recommendations, never requirements) ---");
        // An empty list prints "(none)" so the section is never blank.
        if (BetterWith.Count == 0) sb.AppendLine("  (none)");
        foreach (var bw in BetterWith) sb.AppendLine("  ~ " + bw.ToString());
        sb.AppendLine();

        sb.AppendLine("--- Reconciliation (declared vs registered) ---");
        // "clean." appears only when reconciliation returned no diagnostics.
        if (Diagnostics.Count == 0) sb.AppendLine("  clean.");
        foreach (var d in Diagnostics) sb.AppendLine("  ! " + d);

        // The save section appears only when this session recorded notices.
        if (SaveNotices.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- Save diagnostics (provider bindings changed since this save) ---");
            foreach (var n in SaveNotices) sb.AppendLine("  ⚑ " + n);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Copies the descriptor's identity and both priorities so a row can show an overridden
    /// priority next to its declared one.
    /// </summary>
    private static ProviderRow Row(ProviderDescriptor p, ProviderResolutionState state, string note) => new()
    {
        ModId = p.ModId, Priority = p.Priority, EffectivePriority = p.EffectivePriority, State = state, Note = note,
    };

    /// <summary>
    /// Any enum value without its own arm falls back to the enum member name.
    /// </summary>
    private static string StateLabel(ProviderResolutionState s) => s switch
    {
        ProviderResolutionState.Active => "ACTIVE",
        ProviderResolutionState.Dormant => "DORMANT",
        ProviderResolutionState.CircuitBroken => "CIRCUIT-BROKEN",
        ProviderResolutionState.DisabledByUser => "DISABLED (user)",
        _ => s.ToString(),
    };
}
