// Stand-in for the unserved KGySoft.Drawing.Core package: only what the app calls, handing the work on to ImageSharp.
namespace KGySoft.Threading;

/// <summary>Cancellation and parallelism settings for an asynchronous operation.</summary>
public sealed class TaskConfig
{
    public CancellationToken CancellationToken { get; set; }

    /// <summary>When false, a cancelled operation ends quietly instead of throwing.</summary>
    public bool ThrowIfCanceled { get; set; } = true;

    /// <summary>Zero or less leaves the choice to ImageSharp.</summary>
    public int MaxDegreeOfParallelism { get; set; }
}
