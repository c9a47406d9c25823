/*
 * Raises tray notifications when the linked subscription's remaining traffic or days to expiry
 * fall into fixed bands, once per band. Start schedules Check every five minutes on the
 * dispatcher, plus a single check 30 seconds after start. Check first re-arms flags whose value is
 * back above the threshold. It then fires at most one traffic notice and one expiry notice, sets
 * the matching flags, and saves settings only if a flag changed, so sent notices stay sent across
 * restarts. Notify logs the text and raises TrayNotificationRequested with a title and a message.
 */
using System.Windows.Threading;
using ELTATOR.Core.Helpers;
using ELTATOR.Core.Models;
using ELTATOR.Core.Services;

namespace ELTATOR.App.ViewModels;

public class SubscriptionMonitor
{
    private readonly SettingsService _settingsService;
    private DispatcherTimer? _timer;

    public event Action<string, string>? TrayNotificationRequested;

    public SubscriptionMonitor(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public void Start()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _timer.Tick += (_, _) => Check();
        _timer.Start();

        // First check after 30 seconds
        var startupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Stopping inside its own Tick makes this timer fire only once.
        startupTimer.Tick += (_, _) => { startupTimer.Stop(); Check(); };
        startupTimer.Start();
    }

    /// <summary>
    /// Only the repeating timer is stopped; a startup check that is still pending will still run.
    /// </summary>
    public void Stop() => _timer?.Stop();

    private void Check()
    {
        try
        {
            var s = _settingsService.Settings;
            // Unlinked settings are left untouched and nothing is saved.
            if (!s.IsLinked) return;

            var changed = false;

            // Traffic notifications (10GB, 5GB, 1GB, 0GB)
            var remaining = s.RemainingGb;

            // Reset notification flags when traffic goes above threshold (new purchase)
            if (remaining > 10 && s.NotifiedTraffic10Gb) { s.NotifiedTraffic10Gb = false; changed = true; }
            if (remaining > 5 && s.NotifiedTraffic5Gb) { s.NotifiedTraffic5Gb = false; changed = true; }
            if (remaining > 1 && s.NotifiedTraffic1Gb) { s.NotifiedTraffic1Gb = false; changed = true; }
            // A flag is cleared only when the value rises strictly above its threshold. For
            // example, remaining 7 GB clears the 5 GB and 1 GB flags but keeps the 10 GB flag.
            if (remaining > 0 && s.NotifiedTraffic0Gb) { s.NotifiedTraffic0Gb = false; changed = true; }

            // Check thresholds (most critical first)
            if (remaining <= 0 && !s.NotifiedTraffic0Gb)
            {
                // The branches are chained, so only the band the value is in now can notify. If
                // traffic drops from 12 to 0.5 GB between checks, only the 1 GB notice fires. The
                // 5 and 10 GB flags stay false, and they never fire while traffic stays at or
                // below 1 GB.
                s.NotifiedTraffic0Gb = true;
                changed = true;
                Notify("ELTATOR", "Трафик закончился. Пополните подписку.");
            }
            else if (remaining <= 1 && remaining > 0 && !s.NotifiedTraffic1Gb)
            {
                s.NotifiedTraffic1Gb = true;
                changed = true;
                Notify("ELTATOR", $"Трафик почти закончился! Осталось: {remaining:F1} ГБ");
            }
            else if (remaining <= 5 && remaining > 1 && !s.NotifiedTraffic5Gb)
            {
                s.NotifiedTraffic5Gb = true;
                changed = true;
                Notify("ELTATOR", $"Трафик заканчивается! Осталось: {remaining:F1} ГБ");
            }
            else if (remaining <= 10 && remaining > 5 && !s.NotifiedTraffic10Gb)
            {
                s.NotifiedTraffic10Gb = true;
                changed = true;
                Notify("ELTATOR", $"Трафик заканчивается. Осталось: {remaining:F1} ГБ");
            }

            // Subscription days notifications (15, 10, 5, 3, 1)
            if (DateTime.TryParse(s.ExpiresAt, out var exp))
            {
                // Days is fractional and measured from UtcNow. If ExpiresAt does not parse, all
                // expiry checks are skipped. At 2.4 days the 3-day band fires and shows "2". At
                // zero or below, no branch matches, so an expired subscription gets no notice
                // here.
                var days = (exp - DateTime.UtcNow).TotalDays;

                // Reset flags when days go above threshold
                if (days > 15 && s.NotifiedDays15) { s.NotifiedDays15 = false; changed = true; }
                if (days > 10 && s.NotifiedDays10) { s.NotifiedDays10 = false; changed = true; }
                if (days > 5 && s.NotifiedDays5) { s.NotifiedDays5 = false; changed = true; }
                if (days > 3 && s.NotifiedDays3) { s.NotifiedDays3 = false; changed = true; }
                if (days > 1 && s.NotifiedDays1) { s.NotifiedDays1 = false; changed = true; }

                // Check thresholds (most critical first)
                if (days <= 1 && days > 0 && !s.NotifiedDays1)
                {
                    s.NotifiedDays1 = true;
                    changed = true;
                    Notify("ELTATOR", "Подписка истекает завтра!");
                }
                else if (days <= 3 && days > 1 && !s.NotifiedDays3)
                {
                    s.NotifiedDays3 = true;
                    changed = true;
                    Notify("ELTATOR", $"Подписка заканчивается! Осталось: {(int)days} дн.");
                }
                else if (days <= 5 && days > 3 && !s.NotifiedDays5)
                {
                    s.NotifiedDays5 = true;
                    changed = true;
                    Notify("ELTATOR", $"Подписка заканчивается! Осталось: {(int)days} дн.");
                }
                else if (days <= 10 && days > 5 && !s.NotifiedDays10)
                {
                    s.NotifiedDays10 = true;
                    changed = true;
                    Notify("ELTATOR", $"Подписка заканчивается. Осталось: {(int)days} дн.");
                }
                else if (days <= 15 && days > 10 && !s.NotifiedDays15)
                {
                    s.NotifiedDays15 = true;
                    changed = true;
                    Notify("ELTATOR", $"Подписка заканчивается. Осталось: {(int)days} дн.");
                }
            }

            // All flag changes from both sections go into a single save.
            if (changed) _settingsService.Save();
        }
        catch (Exception ex) { FileLogger.Error("SubscriptionMonitor check failed", ex); }
    }

    private void Notify(string title, string message)
    {
        FileLogger.Log($"Subscription notification: {message}");
        TrayNotificationRequested?.Invoke(title, message);
    }
}
