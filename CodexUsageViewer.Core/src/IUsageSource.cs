using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

namespace CodexUsageViewer.Core;

/// <summary>
/// Sources are IAsyncDisposable, so callers should release them with await using once reads finish.
/// </summary>
public interface IUsageSource : IAsyncDisposable
{
    Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken);
}
