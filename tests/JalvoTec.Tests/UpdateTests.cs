/*
 * Checks the update parts that need no server. UpdateOfferPolicy decides when a version is
 * offered, UpdateSchedule alternates waits and checks through injected delegates, and UpdateBanner
 * shows, locks and hides the offer.
 */
using Xunit;

namespace JalvoTec.Tests;

public sealed class UpdateTests
{
    [Fact]
    public void EachVersionIsOfferedOnceExceptOnAManualCheck()
    {
        var offers = new UpdateOfferPolicy();
        Assert.True(offers.ShouldOffer("2.0.0"));
        Assert.False(offers.ShouldOffer("2.0.0"));
        Assert.True(offers.ShouldOffer("2.0.0", manual: true));
        Assert.True(offers.ShouldOffer("2.0.1"));
        // A blank version is never offered, even on a manual check.
        Assert.False(offers.ShouldOffer(" ", manual: true));
    }

    [Fact]
    public async Task ScheduleWaitsThenKeepsCheckingAfterFailuresUntilDisposed()
    {
        var waits = new List<TimeSpan>();
        var checks = 0;
        // Declared first so that the check delegate can dispose the schedule it belongs to.
        UpdateSchedule schedule = null!;
        schedule = new UpdateSchedule(
            _ =>
            {
                if (++checks == 3) schedule.Dispose();
                throw new InvalidOperationException("échec de la vérification");
            },
            (duration, token) =>
            {
                waits.Add(duration);
                // Fails the test instead of looping forever if disposal does not stop the
                // schedule.
                if (waits.Count > 10) throw new TimeoutException("Dispose did not end the schedule");
                token.ThrowIfCancellationRequested();
                return Task.CompletedTask;
            });
        schedule.Start();
        await schedule.Completion;
        Assert.Equal(3, checks);
        // Failed checks do not stop the loop. The order is: initial delay, check 1, interval,
        // check 2, interval, then check 3, which disposes. A fourth wait follows, and its canceled
        // token throws and ends Completion.
        Assert.Equal([UpdateSchedule.InitialDelay, UpdateSchedule.Interval, UpdateSchedule.Interval, UpdateSchedule.Interval], waits);
    }

    [Fact]
    public void BannerOffersDefersAndLocksDuringChecks() => Shell.OnUiThread(() =>
    {
        using var banner = new UpdateBanner();
        var buttons = banner.Controls.OfType<Button>().ToList();
        var label = banner.Controls.OfType<Label>().Single();
        bool? visibleWhenDeferred = null;
        banner.Deferred += () => visibleWhenDeferred = banner.Visible;
        Assert.False(banner.Visible);

        banner.ShowOffer("2.1.0");
        Assert.True(banner.Visible);
        Assert.StartsWith("JalvoTec 2.1.0 est prêt.", label.Text);

        banner.SetChecking(true);
        Assert.All(buttons, button => Assert.False(button.Enabled));
        // Clearing the checking state must re-enable the buttons, or the PerformClick below would
        // do nothing.
        banner.SetChecking(false);
        buttons.Single(button => button.Text == "Plus tard").PerformClick();
        Assert.False(banner.Visible);
        // Deferred fires only after the banner is hidden, so the handler already sees it as
        // invisible.
        Assert.False(visibleWhenDeferred);
    });
}
