using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;
using System.Windows;
using ComboBox = System.Windows.Controls.ComboBox;
using MouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;
using Process = System.Diagnostics.Process;

namespace BakeryManager;

public partial class App : Application {
  [STAThread]
  static void Main() {
    // Safety net: anything unhandled is saved to the activity log.
    AppDomain.CurrentDomain.UnhandledException += (_, e) => {
      if (e.ExceptionObject is Exception ex) Logs.Error(ex);
    };

    // Velopack: install/update hooks must run first.
    Velopack.VelopackApp.Build().Run();

    var app = new App();
    app.InitializeComponent();   // the XAML partial lives in app.xaml
    app.Run();
  }

  protected override void OnStartup(StartupEventArgs e) {
    base.OnStartup(e);

    DispatcherUnhandledException += (_, args) => {
      if (args.Exception is ApiException api) Ui.Info(api.Message);
      else {
        Logs.Error(args.Exception);
        MessageBox.Show(args.Exception.Message, "Something went wrong", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      args.Handled = true;
    };

    // Combo boxes open on the first click, not the second.
    EventManager.RegisterClassHandler(typeof(ComboBox), UIElement.PreviewMouseLeftButtonUpEvent,
        (MouseButtonEventHandler)((sender, _) => {
          if (sender is ComboBox box && box.IsEditable && !box.IsDropDownOpen && box.IsEnabled && box.HasItems)
            box.Dispatcher.BeginInvoke(() => box.IsDropDownOpen = true, System.Windows.Threading.DispatcherPriority.Input);
        }));

    // Title bar follows the theme.
    EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
        (RoutedEventHandler)((sender, _) => { if (sender is Window window) Theme.TitleBar(window); }));

    // A reused dialog must go back to where you were: re-focus its parent when it closes (but only
    // when it was the active window, so a timer that closes it in the background doesn't steal focus).
    EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
        (RoutedEventHandler)((sender, _) => {
          if (sender is not Window window || window.Owner is not Window owner) return;
          var wasActive = false;
          window.Closing += (_, args) => wasActive = !args.Cancel && window.IsActive;
          window.Closed += (_, _) => { if (wasActive) owner.Dispatcher.BeginInvoke(() => owner.Activate()); };
        }));

    Prefs.Load();
    Theme.Apply();

    ShutdownMode = ShutdownMode.OnExplicitShutdown;    // sign-in may cancel; hold the app open for it
    if (new SignInWindow().ShowDialog() != true) { Shutdown(); return; }
    Prefs.Load();                                      // now signed in, with the shared settings loaded
    Theme.Apply();

    var kicked = false;
    Api.SignedOut += () => Dispatcher.BeginInvoke(() => {
      if (kicked) return; kicked = true;               // guards re-entry
      Store.StopSync();
      Ui.Info("You've been signed out of the bakery server (your password changed, or the owner "
            + "switched your account off). Please sign in again.");
      Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
      Shutdown();
    });
    var main = new MainWindow();
    MainWindow = main;
    ShutdownMode = ShutdownMode.OnMainWindowClose;
    main.Show();
    Logs.SendAsync();
  }
}

public static class Prefs {
  public static AppSettings Current { get; private set; } = new();

  /// <summary>Rebuild the effective settings: the shared defaults, with this PC's own choices on top.</summary>
  public static void Load() {
    var effective = Store.Copy(Store.Shared);
    var mine = LocalFiles.Read<AppSettings>(LocalFiles.ThisPc);
    if (mine is null) {                                    // first sign-in on this PC: seed it from the defaults
      mine = Store.Copy(Store.Shared);
      if (Api.Me is not null) LocalFiles.Write(LocalFiles.ThisPc, mine);
    }
    if (mine.StyleVersion < 1 && Api.Me is not null) {     // the Golden look & amber become the defaults
      mine.Look = "Golden"; mine.AccentTheme = "Amber"; mine.StyleVersion = 1;
      LocalFiles.Write(LocalFiles.ThisPc, mine);
    }
    CopyPersonal(mine, effective);
    Current = effective;
  }

  /// <summary>Change something that belongs to this PC only (theme, week, reminders, sidebar).
  /// Keeps any other choices already written on this PC.</summary>
  public static void SaveMine(Action<AppSettings> change) {
    var mine = LocalFiles.Read<AppSettings>(LocalFiles.ThisPc) ?? Store.Copy(Store.Shared);
    change(mine);
    LocalFiles.Write(LocalFiles.ThisPc, mine);
    Load();
  }

  static void CopyPersonal(AppSettings from, AppSettings to) {
    to.AccentTheme = from.AccentTheme;  to.DarkMode = from.DarkMode;  to.Look = from.Look;  to.ColorBy = from.ColorBy;  to.StartScreen = from.StartScreen;
    to.WeekStart = from.WeekStart;      to.Use24Hour = from.Use24Hour;
    to.QuickAddTime = from.QuickAddTime;  to.QuickAddZone = from.QuickAddZone;  to.QuickAddPaid = from.QuickAddPaid;
    to.ReminderMinutes = from.ReminderMinutes;  to.ReminderSound = from.ReminderSound;
    to.InstagramPictures = from.InstagramPictures;  to.ShowMessages = from.ShowMessages;
    to.SidebarCollapsed = from.SidebarCollapsed;  to.MessagesSidebarOpen = from.MessagesSidebarOpen;
    to.MessagesSites = from.MessagesSites;
    to.AutoBackup = from.AutoBackup;  to.BackupFolder = from.BackupFolder;  to.LastBackupAt = from.LastBackupAt;
  }

  public static ColorBy ColorBy =>
      Enum.TryParse<ColorBy>(Current.ColorBy, out var cb) ? cb : ColorBy.Status;

  public static DayOfWeek FirstDayOfWeek =>
      Enum.TryParse<DayOfWeek>(Current.WeekStart, out var d) ? d : System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

  public static string Time(DateTime t) => t.ToString(Current.Use24Hour ? "HH:mm" : "h:mm tt");
  public static string ShortTime(DateTime t) => Current.Use24Hour ? t.ToString("HH:mm") : $"{t:h:mm}{(t.Hour < 12 ? "a" : "p")}";
}
