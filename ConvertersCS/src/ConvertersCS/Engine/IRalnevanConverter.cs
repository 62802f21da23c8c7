using ConvertersCS.Model;

namespace ConvertersCS.Engine;

/// <summary>
/// Synchronous converter contract. Implementations must not write to stdout directly.
/// </summary>
public interface IRalnevanConverter
{
    /// <summary>
    /// The default token never signals cancellation, so callers may omit it.
    /// </summary>
    EngineResult Convert(EngineRequest request, CancellationToken cancellationToken = default);
}
