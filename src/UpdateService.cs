/*
 * Checks a web update feed through Velopack, downloads a newer release in the background, and
 * reports status text through StatusChanged and a ready version through UpdateReady. CheckAsync
 * runs from the hourly schedule or from a manual request, and Restart applies a pending update.
 * Both share one in-progress flag, so only one of them runs at a time.
 */
using Velopack;
using Velopack.Sources;

namespace JalvoTec;

/// <summary>
/// La source partagée est annulée uniquement à la fermeture du processus.
/// Met à jour Velopack en arrière-plan, sans bloquer l’interface ni le chargement carte.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Reliability",
    "CA2000:Dispose objects before losing scope",
    Justification = "La source dure toute la vie du service et n’est annulée qu’à Dispose.")]
internal sealed class UpdateService : IDisposable
{
    private readonly DesktopSettings settings;
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationToken lifetimeToken;
    private readonly SimpleWebSource source = new("https://updates.example/downloads/windows/", null, 0.5);
    private readonly UpdateSchedule schedule;
    private readonly UpdateOfferPolicy offers = new();
    private UpdateManager manager;
    private int operationInProgress;
    private int disposed;

    internal event Action<string> StatusChanged;
    internal event Action<string> UpdateReady;

    internal UpdateService(DesktopSettings settings)
    {
        this.settings = settings;
        lifetimeToken = lifetime.Token;
        // The schedule's token is ignored; cancellation reaches CheckAsync through lifetimeToken
        // instead.
        schedule = new(_ => CheckAsync(false));
    }

    internal void StartAutomaticChecks() => schedule.Start();

    internal async Task CheckAsync(bool manual)
    {
        if (Volatile.Read(ref disposed) != 0) return;
        // A call that overlaps a running check, download or restart returns at once without any
        // message, even for a manual request.
        if (Interlocked.CompareExchange(ref operationInProgress, 1, 0) != 0) return;
        // Manual checks report failures from the start; automatic ones stay quiet unless a
        // download was already announced.
        var announced = manual;
        try
        {
            lifetimeToken.ThrowIfCancellationRequested();
            manager ??= new UpdateManager(source, null, null);
            if (!manager.IsInstalled)
            {
                if (manual) Notify("Installez JalvoTec avec son installateur pour recevoir les mises à jour.");
                return;
            }

            var pending = manager.UpdatePendingRestart;
            if (pending is not null) OfferReady(pending.Version.ToString(), manual);

            if (manual) Notify("Recherche de mise à jour…");
            // The shared source gets a short timeout for the feed check and a longer one before
            // downloading, and each is set right before use.
            source.Timeout = 0.5;
            var update = await manager.CheckForUpdatesAsync()
                .WaitAsync(TimeSpan.FromSeconds(35), lifetimeToken);
            if (update is null)
            {
                if (manual) Notify(pending is null
                    ? "JalvoTec est à jour."
                    : "Une mise à jour est prête pour la relance.");
                return;
            }
            // Example: with 1.2.0 already pending, a feed that returns 1.2.0 stops here, while
            // 1.3.0 goes on to download.
            if (pending is not null && update.TargetFullRelease.Version.CompareTo(pending.Version) <= 0)
            {
                if (manual) Notify("Une mise à jour est prête pour la relance.");
                return;
            }

            announced = true;
            Notify("Téléchargement de la mise à jour en arrière-plan…");
            source.Timeout = 10;
            using var download = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
            // Reaching the ten-minute limit cancels only this linked source, so the lifetime
            // filter below does not match and the general catch reports the update as unavailable.
            download.CancelAfter(TimeSpan.FromMinutes(10));
            await manager.DownloadUpdatesAsync(update, cancelToken: download.Token);
            Notify("Une mise à jour est prête. Elle sera appliquée au prochain démarrage.");
            OfferReady(update.TargetFullRelease.Version.ToString(), manual);
            settings.Log("update-ready");
        }
        catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested) { return; }
        catch
        {
            settings.Log("update-unavailable");
            if (announced) Notify("Mise à jour indisponible. Réessayez plus tard depuis le menu Application.");
        }
        finally { Interlocked.Exchange(ref operationInProgress, 0); }
    }

    internal void Restart()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        if (Interlocked.CompareExchange(ref operationInProgress, 1, 0) != 0)
        {
            Notify("Une vérification ou un téléchargement est en cours. Réessayez ensuite.");
            return;
        }
        try
        {
            var asset = manager?.UpdatePendingRestart;
            if (asset is not null) manager.ApplyUpdatesAndRestart(asset, Array.Empty<string>());
        }
        catch
        {
            settings.Log("update-apply-failed");
            Notify("La mise à jour n’a pas pu être appliquée. Réessayez au prochain démarrage.");
        }
        finally { Interlocked.Exchange(ref operationInProgress, 0); }
    }

    private void OfferReady(string version, bool manual)
    {
        // An automatic check announces each version once, so an hourly check that finds the same
        // pending version stays silent, while a manual check announces it again.
        if (Volatile.Read(ref disposed) == 0 && offers.ShouldOffer(version, manual))
        {
            UpdateReady?.Invoke(version);
        }
    }

    private void Notify(string message)
    {
        if (Volatile.Read(ref disposed) == 0) StatusChanged?.Invoke(message);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The schedule stops first so no new check starts; cancelling lifetime then aborts a
        // running check, whose cancellation catch returns without logging.
        schedule.Dispose();
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
