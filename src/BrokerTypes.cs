namespace RenriMex.ModLoader;

/// <summary>How a capability's providers compete.</summary>
public enum ResolutionMode
{
    /// <summary>The highest-priority valid provider answers; the loader default is the floor.</summary>
    Exclusive,
    /// <summary>Every valid provider contributes; the definition's Compose combines them over the default.</summary>
    Aggregate,
    /// <summary>Resolved as Exclusive, for a payload read as one number through the scalar selector.</summary>
    Scalar,
}

/// <summary>Where one provider stands in a capability's resolution chain.</summary>
public enum ProviderResolutionState { Active, Dormant, CircuitBroken, DisabledByUser }

/// <summary>The tick context handed to defaults and providers.</summary>
public interface IWorldStateContext
{
    /// <summary>The broker's current tick.</summary>
    long Tick { get; }
}

/// <summary>A mod's provider for one capability.</summary>
public interface ICapabilityProvider<T>
{
    /// <summary>The capability this provider answers; the broker routes it by this id.</summary>
    CapabilityId Capability { get; }
    int Priority { get; }
    T Provide(IWorldStateContext ctx);
}
