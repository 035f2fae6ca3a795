using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BakeryManager.Data;
using BakeryManager.Windows;

namespace BakeryManager.Services;

/// <summary>
/// Due-date reminders, raised on this PC from the shared order list.
///
/// Reminders are deliberately local rather than server-side: an order tagged
/// for both services appears in two apps' calendars, and a server job would
/// announce it twice -- or, worse, announce it in a place nobody is looking.
/// Whichever app is open is where the bell should ring.
///
/// "Already shown" lives in LocalFiles (LocalFiles.Reminded), not in memory:
/// closing the app must not mean the same order is announced again on the next
/// start. Keyed by order id with the DueAt it was announced for, so rescheduling
/// an order brings it back rather than staying silent about a date that moved.
/// </summary>
public static class Reminders
{
    public static void Start()
    {
        // Ticks run on the UI thread through the DispatcherTimer, so CheckAsync and Store reads
        // stay on that thread.
        Timer.Tick += async (_, _) => await CheckAsync();
        Timer.Start();

        // Once shortly after startup as well: an order whose reminder falls
        // while the app is closed should be announced when it next opens,
        // not a minute later.
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(4));
            await CheckAsync();
        });
    }

    /// <summary>An order the baker chose to be reminded about again later.</summary>
    public static void Snooze(IEnumerable<int> orderIds, TimeSpan forHowLong)
    {
        foreach (var id in orderIds)
            SnoozedUntil[id] = DateTime.Now + forHowLong;
    }

    private static Task CheckAsync()
    {
        var minutes = Prefs.Current.ReminderMinutes;
        // Zero or negative minutes turns reminders off; no check runs before someone is signed in;
        // _checking stops a tick re-entering while the reminder window is open.
        if (minutes <= 0 || _checking || Api.Me is null)
            return Task.CompletedTask;
        _checking = true;

        try
        {
            var now = DateTime.Now;
            var until = now.AddMinutes(minutes);

            // A snoozed reminder whose time has come is shown again, once,
            // despite the per-order de-duplication below.
            var snoozedDue = SnoozedUntil.Where(s => s.Value <= now).Select(s => s.Key).ToHashSet();

            var due = Store.Orders
                .Where(o => o.DueAt > now && o.DueAt <= until
                            && o.Status != OrderStatus.Ready
                            && o.Status != OrderStatus.Cancelled
                            && (RemindedFor.GetValueOrDefault(o.Id) != o.DueAt || snoozedDue.Contains(o.Id)))
                .ToList();
            if (due.Count == 0)
                return Task.CompletedTask;

            foreach (var order in due)
            {
                RemindedFor[order.Id] = order.DueAt;
                SnoozedUntil.Remove(order.Id);
            }
            // Entries more than a day past their due time are pruned so the file does not grow
            // forever.
            foreach (var stale in RemindedFor.Where(r => r.Value < now.AddDays(-1)).Select(r => r.Key).ToList())
                RemindedFor.Remove(stale);
            // A failed write is ignored; the reminder still shows, but it may show again after a
            // restart.
            try { LocalFiles.Write(LocalFiles.Reminded, RemindedFor); } catch (IOException) { }

            Alert(due);
        }
        finally
        {
            _checking = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Show a reminder for the next upcoming order, so the baker can see what
    /// one looks like.
    /// </summary>
    public static void ShowTest()
    {
        var order = Store.Orders
            .Where(o => o.DueAt > DateTime.Now
                        && o.Status != OrderStatus.Ready
                        && o.Status != OrderStatus.Cancelled)
            .OrderBy(o => o.DueAt)
            .FirstOrDefault();

        if (order is null)
        {
            Ui.Info("There are no upcoming orders to show a test reminder for.");
            return;
        }

        Alert([order]);
    }

    private static void Alert(List<Order> orders)
    {
        ReminderWindow.Show(orders);

        if (Prefs.Current.ReminderSound)
            SystemSounds.Exclamation.Play();

        FlashTaskbar();
    }

    /// <summary>
    /// Flash the main window's taskbar button until it is brought forward,
    /// unless it is already the active window.
    /// </summary>
    public static void FlashTaskbar()
    {
        var main = Application.Current.MainWindow;
        if (main is null || main.IsActive)
            return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = new WindowInteropHelper(main).Handle,
            Flags = FLASHW_CAPTION | FLASHW_TRAY | FLASHW_TIMERNOFG,
        };
        FlashWindowEx(ref info);
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    private const uint FLASHW_CAPTION = 0x1;
    private const uint FLASHW_TRAY = 0x2;
    /// <summary>
    /// 0xC sets two flag bits, both needed for flashing to continue until the window is
    /// foregrounded.
    /// </summary>
    private const uint FLASHW_TIMERNOFG = 0xC;

    private static Dictionary<int, DateTime> RemindedFor
        => _remindedFor ??= LocalFiles.Read<Dictionary<int, DateTime>>(LocalFiles.Reminded) ?? [];

    private static readonly DispatcherTimer Timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private static readonly Dictionary<int, DateTime> SnoozedUntil = [];
    private static bool _checking;
    private static Dictionary<int, DateTime>? _remindedFor;
}
