namespace LocoNS;

/// <summary>
/// Options. This type is immutable and thread-safe.
/// </summary>
public sealed partial record EngineOptions
{
    private static readonly EngineOptions _Default = new();

    /// <summary>Gets the default options.</summary>
    /// <remarks>The default options are <see langword="new"/> <see cref="EngineOptions"/>().</remarks>
    public static EngineOptions Default => _Default;
}
