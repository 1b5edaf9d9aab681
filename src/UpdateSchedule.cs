/*
 * Runs a supplied check once after a short start-up delay and then hourly until disposed. Start
 * launches the loop at most once and exposes it as Completion. Dispose cancels the shared token,
 * which ends the loop during its next wait or check.
 */
namespace JalvoTec;

/// <summary>
/// Planifie la première vérification après stabilisation du démarrage, puis à
/// intervalle fixe ; Dispose annule sans compter d’appel échoué comme signal utile.
/// </summary>
internal sealed class UpdateSchedule : IDisposable
{
    internal static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly Func<CancellationToken, Task> check;
    /// <summary>
    /// Defaults to Task.Delay when no delay function is passed to the constructor.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationToken lifetimeToken;
    private int started;
    private int disposed;

    internal UpdateSchedule(Func<CancellationToken, Task> check, Func<TimeSpan, CancellationToken, Task> delay = null)
    {
        this.check = check;
        this.delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        // The token is read once here because CancellationTokenSource.Token throws after Dispose,
        // while RunAsync may still be checking it.
        lifetimeToken = lifetime.Token;
    }

    internal Task Completion { get; private set; } = Task.CompletedTask;

    internal void Start()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        // A call after Dispose, or any second call, leaves Completion as it was.
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        Completion = RunAsync(lifetimeToken);
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            await delay(InitialDelay, token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                // Any failure other than shutdown cancellation is swallowed, so one failed check
                // does not stop later hourly checks.
                try { await check(token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch { /* annonce déjà envoyée par le service */ }
                await delay(Interval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
