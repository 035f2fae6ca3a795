using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BakeryManager.Data;
using BakeryManager.Services;
using BakeryManager.Windows;

namespace BakeryManager.Views;

public partial class SettingsView : UserControl, IRefreshable
{
	bool _loading;

	AppSettings _settings = new();

	string _section = "General";

	public SettingsView()
	{
		InitializeComponent();
		// The items are text, not enum names.
		ColorByBox.ItemsSource = ColorModes.Select(m => m.Label).ToList();
		StartBox.ItemsSource = StartScreens;
		WeekStartBox.ItemsSource = WeekStarts.Select(w => w.Label).ToList();
		TimeFormatBox.ItemsSource = new[] { "12-hour (4:30 PM)", "24-hour (16:30)" };
		QuickTimeBox.ItemsSource = CakeOptions.TimeSlots;
		QuickZoneBox.ItemsSource = CakeOptions.Zones;
		ReminderBox.ItemsSource = ReminderTimes.Select(r => r.Label).ToList();
		TemplateBox.ItemsSource = DocumentOptions.Templates;
		FontBox.ItemsSource = DocumentOptions.Fonts;
		PaperBox.ItemsSource = DocumentOptions.Papers;
		InvoiceDueBox.ItemsSource = InvoiceDueChoices.Select(c => c.Label).ToList();
		foreach (var section in Sections)
		{
			// Each tab is a radio button in one group, so exactly one section is ticked at a time.
			var tab = new RadioButton { Content = section, Style = (Style)FindResource("TabButton"), GroupName = "SettingsSections", IsChecked = section == _section };
			tab.Checked += (_, _) => ShowSection(section);
			SectionTabs.Children.Add(tab);
		}
		Motion.Segmented((Border)SectionTabs.Parent);
	}

	readonly HashSet<FrameworkElement> _allowed = new();

	/// <summary>The cards on one page, in reading order. Kept in one place so
	/// the bar and the page agree on which card belongs where.</summary>
	FrameworkElement[] CardsIn(string section) => section switch
	{
		"App & business" => new[] { AppCard, BusinessCard, MessagesCard, DocumentsCard },
		"People" => new[] { PeopleCard },
		"Data" => new[] { DataCard, SheetCard },
		"Server" => new[] { ServerCard, LogsCard, VersionsCard },
		// Appearance and the account sit under General.
		_ => new[] { AppearanceCard, AccountCard }
	};

	void ShowSection(string section)
	{
		// A section none of whose cards this person may see falls back to General, which always
		// has the appearance and account cards.
		if (!CardsIn(section).Any(_allowed.Contains)) section = "General";
		var changed = section != _section;
		_section = section;
		// A card is on the page only if this person may see it and it belongs
		// to the chosen section.
		foreach (var card in Sections.SelectMany(CardsIn))
			card.Visibility = _allowed.Contains(card) && CardsIn(section).Contains(card) ? Visibility.Visible : Visibility.Collapsed;
		// Save writes the preferences and app and business, which the other
		// pages do not show at all, so a button under them saved nothing of
		// what the person could see.
		if (changed) Motion.Stagger(CardsIn(section).Where(c => c.Visibility == Visibility.Visible), 50, 12, 320);
		// The one Save button at the top is shown only where its cards are.
		SaveButton.Visibility = section == "App & business" ? Visibility.Visible : Visibility.Collapsed;
		foreach (var child in SectionTabs.Children)
			if (child is RadioButton tab && (string)tab.Content == section)
				if (tab.IsChecked != true) tab.IsChecked = true;
		// The server status is checked each time the Server section is shown.
		if (section == "Server") _ = ShowServerAsync();
	}

	static readonly (ColorBy By, string Label)[] ColorModes =
	{
		(ColorBy.Status, "Status"),
		(ColorBy.Location, "Pick-up / delivery zone"),
		(ColorBy.Payment, "Payment"),
		(ColorBy.Label, "My colour labels"),
		(ColorBy.Flavor, "Cake flavour")
	};

	static readonly string[] StartScreens = { "Dashboard", "Calendar", "Orders", "Messages" };

	static readonly (int Minutes, string Label)[] ReminderTimes =
	{
		(0, "Off"),
		(15, "15 minutes before"),
		(30, "30 minutes before"),
		(60, "1 hour before"),
		(120, "2 hours before")
	};

	static readonly (string? Day, string Label)[] WeekStarts =
	{
		(null, "Same as Windows"),
		("Sunday", "Sunday"),
		("Monday", "Monday"),
		("Saturday", "Saturday")
	};

	static readonly string[] Sections = { "General", "App & business", "People", "Data", "Server" };

	static readonly (int Days, string Label)[] InvoiceDueChoices =
	{
		(-1, "On the order date"),
		(0, "On receipt"),
		(3, "3 days after"),
		(7, "7 days after"),
		(14, "14 days after")
	};

	public void Refresh()
	{
		// A copy, so edits on this page touch nothing live until Save; leaving without saving
		// drops them at the next Refresh.
		_settings = Store.Copy(Prefs.Current);
		// The zone prices for the current zones, adding a row for any zone
		// waiting to be priced.
		foreach (var zone in CakeOptions.Zones.Where(z => !CakeOptions.IsPickUp(z)))
			if (!_settings.ZoneFees.Any(z => string.Equals(z.Zone, zone, StringComparison.OrdinalIgnoreCase)))
				_settings.ZoneFees.Add(new() { Zone = zone });
		DataContext = _settings;
		// A message left empty goes back to the wording shipped with the app.
		foreach (var (box, kind) in new[] { (MessageConfirmBox, CustomerMessages.Kind.Confirm), (MessageReminderBox, CustomerMessages.Kind.Reminder), (MessageReadyBox, CustomerMessages.Kind.Ready), (MessageBalanceBox, CustomerMessages.Kind.Balance) })
			box.Tag = CustomerMessages.Default(kind);
		LogoBox.Text = _settings.LogoPath == null ? "" : "Logo added";
		ShowLogoPreview();
		QrBox.Text = _settings.Documents.QrPicture == null ? "" : "QR code added";
		SignatureBox.Text = _settings.Documents.SignaturePicture == null ? "" : "Signature added";
		var choice = Array.FindIndex(InvoiceDueChoices, c => c.Days == _settings.Documents.InvoiceDueDays);
		// A due-days value not in the list shows as the first choice, "On the order date" (-1).
		InvoiceDueBox.SelectedIndex = choice >= 0 ? choice : 0;
		BuildDocColorPicker();
		ShowNumberingExample();
		var owner = Api.IsOwner;
		var manager = Api.IsManager;
		_allowed.Clear();
		// Staff keep the appearance, their own account and the server pages;
		// the rest is for people who answer for the business or for the app.
		_allowed.UnionWith(new FrameworkElement[] { AppearanceCard, AccountCard, ServerCard, VersionsCard });
		if (manager) _allowed.UnionWith(new FrameworkElement[] { BusinessCard, MessagesCard, DocumentsCard });
		// Only the owner gets the app, people, data, sheet and logs cards.
		if (owner) _allowed.UnionWith(new FrameworkElement[] { AppCard, PeopleCard, DataCard, SheetCard, LogsCard });
		foreach (var child in SectionTabs.Children)
			if (child is RadioButton tab)
				tab.Visibility = CardsIn((string)tab.Content).Any(_allowed.Contains) ? Visibility.Visible : Visibility.Collapsed;
		// Run again with the saved section, so it falls back to General if this person lost access
		// to it.
		ShowSection(_section);
		AccountText.Text = $"Signed in as {Api.Me?.DisplayName} ({Api.Me?.Username}), {Api.Me?.Role switch { Role.Owner => "owner", Role.Admin => "admin", _ => "staff" }}. " +
			(LocalServer.IsLocal(Api.ServerUrl) ? "The server is running on this PC." : "Server: " + Api.ServerUrl) +
			"\nBakery Manager " + Updates.CurrentVersion + ".";
		DataPathText.Text = "Orders are kept on the server (" + Api.ServerUrl + "); backups below are saved on this PC.";
		// The people list asks the server for all users, so it is loaded only for the owner.
		if (owner) ShowPeople();
		// Filling the controls below fires their Checked and SelectionChanged handlers; while this
		// is set those handlers return early, so loading the page does not save every preference
		// straight back.
		_loading = true;
		BuildLookPicker();
		BuildAccentPicker();
		DarkModeCheck.IsChecked = Prefs.Current.DarkMode;
		ColorByBox.SelectedIndex = Array.FindIndex(ColorModes, m => m.By == Prefs.ColorBy);
		StartBox.SelectedItem = StartScreens.Contains(_settings.StartScreen) ? _settings.StartScreen : "Dashboard";
		// Math.Max turns "not found" (-1) into index 0, "Same as Windows".
		WeekStartBox.SelectedIndex = Math.Max(0, Array.FindIndex(WeekStarts, w => w.Day == _settings.WeekStart));
		TimeFormatBox.SelectedIndex = _settings.Use24Hour ? 1 : 0;
		QuickTimeBox.Text = _settings.QuickAddTime ?? "";
		// With no saved zone the box shows "Pick up".
		QuickZoneBox.Text = _settings.QuickAddZone ?? CakeOptions.PickUp;
		QuickPaidCheck.IsChecked = _settings.QuickAddPaid;
		var reminder = Array.FindIndex(ReminderTimes, r => r.Minutes == _settings.ReminderMinutes);
		// A saved value not in the list, such as 45, shows as index 3, "1 hour before".
		ReminderBox.SelectedIndex = reminder >= 0 ? reminder : 3;
		ReminderSoundCheck.IsChecked = _settings.ReminderSound;
		AutoBackupCheck.IsChecked = _settings.AutoBackup;
		InstagramPicturesCheck.IsChecked = _settings.InstagramPictures;
		ShowMessagesCheck.IsChecked = _settings.ShowMessages;
		ShowBackupInfo();
		_loading = false;
	}

	/// <summary>One choice per look, with the current one ticked.</summary>
	void BuildLookPicker()
	{
		LookPicker.Children.Clear();
		foreach (var look in Theme.Looks)
		{
			var current = look == Theme.CurrentLook;
			var tile = new Border
			{
				CornerRadius = new(12), Padding = new(14, 8, 14, 8), Margin = new(0, 0, 8, 8),
				BorderThickness = new(current ? 2 : 1), BorderBrush = current ? (Brush)FindResource("Accent") : (Brush)FindResource("Line"),
				Background = current ? (Brush)FindResource("AccentSoft") : (Brush)FindResource("Surface"),
				Cursor = Cursors.Hand,
				Child = new StackPanel
				{
					Children =
					{
						new TextBlock { Text = look.Name, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal },
						new TextBlock { Text = look.Description, FontSize = 12, Foreground = (Brush)FindResource("Muted") }
					}
				}
			};
			AutomationProperties.SetName(tile, look.Name + " look");
			tile.MouseLeftButtonUp += (_, _) =>
			{
				// Clicking the look already in use does nothing, so the window is not redrawn for
				// no change.
				if (look == Theme.CurrentLook) return;
				Prefs.SaveMine(s => s.Look = look.Name);
				_settings.Look = look.Name;
				// The window redraws the pages it has already created.
				(Window.GetWindow(this) as MainWindow)?.ThemeChanged();
			};
			LookPicker.Children.Add(tile);
		}
	}

	/// <summary>One swatch per colour, with the current one ticked.</summary>
	void BuildAccentPicker()
	{
		AccentPicker.Children.Clear();
		foreach (var accent in Theme.Accents)
		{
			var current = accent == Theme.Current;
			var swatch = new Border
			{
				CornerRadius = new(18), Padding = new(6, 5, 14, 5), Margin = new(0, 0, 8, 8),
				BorderThickness = new(current ? 2 : 1), BorderBrush = current ? Theme.Frozen(accent.Main) : (Brush)FindResource("Line"),
				Background = current ? (Brush)FindResource("AccentSoft") : (Brush)FindResource("Surface"),
				Cursor = Cursors.Hand,
				Child = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Children =
					{
						new Border { Width = 22, Height = 22, CornerRadius = new(11), Background = Theme.Frozen(accent.Main), Margin = new(0, 0, 8, 0) },
						new TextBlock { Text = accent.Name, VerticalAlignment = VerticalAlignment.Center, FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal }
					}
				}
			};
			AutomationProperties.SetName(swatch, accent.Name);
			swatch.MouseLeftButtonUp += (_, _) => SaveAppearance(s => s.AccentTheme = accent.Name);
			AccentPicker.Children.Add(swatch);
		}
		// The custom colours follow the colour code box, with a ring around
		// the one in use.
		while (CustomColours.Children.Count > 1) CustomColours.Children.RemoveAt(1);
		var currentCode = Theme.CustomCode(Prefs.Current.AccentTheme);
		ColourCode.Text = currentCode ?? "";
		foreach (var hex in Theme.Swatches)
		{
			var current = string.Equals(hex, currentCode, StringComparison.OrdinalIgnoreCase);
			var dot = new Border
			{
				Width = 30, Height = 30, CornerRadius = new(15), Margin = new(0, 0, 6, 8),
				Background = Theme.Frozen(hex), Cursor = Cursors.Hand,
				ToolTip = hex,
				BorderThickness = new(current ? 3 : 0), BorderBrush = (Brush)FindResource("Chocolate"),
				VerticalAlignment = VerticalAlignment.Center
			};
			AutomationProperties.SetName(dot, "Colour " + hex);
			dot.MouseLeftButtonUp += (_, _) => SaveAppearance(s => s.AccentTheme = hex);
			CustomColours.Children.Add(dot);
		}
	}

	void ColourCode_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter) UseColourCode();
	}

	void ColourCode_LostFocus(object sender, RoutedEventArgs e) => UseColourCode();

	/// <summary>Takes whatever is typed in the colour code box and chooses it.</summary>
	void UseColourCode()
	{
		// A "#" is added when missing, so "A1B2C3" and "#A1B2C3" are treated alike; CustomCode
		// gives null for text it does not accept, and nothing is saved then.
		var code = Theme.CustomCode(ColourCode.Text.Trim().StartsWith('#') ? ColourCode.Text.Trim() : "#" + ColourCode.Text.Trim());
		// Choosing the code already in use is skipped, so leaving the box unchanged does not save
		// or redraw.
		if (code == null || string.Equals(code, Theme.CustomCode(Prefs.Current.AccentTheme), StringComparison.OrdinalIgnoreCase)) return;
		SaveAppearance(s => s.AccentTheme = code);
	}

	/// <summary>Any appearance control saves and applies straight away.</summary>
	void Appearance_Changed(object sender, RoutedEventArgs e)
	{
		// The handlers are wired in XAML, so they can fire while InitializeComponent is still
		// running, before the other boxes exist.
		if (_loading || !IsInitialized) return;
		SaveAppearance(s =>
		{
			// SelectedIndex is -1 when nothing is chosen, which would be out of range for
			// ColorModes.
			if (ColorByBox.SelectedIndex >= 0) s.ColorBy = ColorModes[ColorByBox.SelectedIndex].By.ToString();
			s.StartScreen = StartBox.SelectedItem as string;
			s.WeekStart = WeekStarts[Math.Max(0, WeekStartBox.SelectedIndex)].Day;
			s.Use24Hour = TimeFormatBox.SelectedIndex == 1;
			s.QuickAddPaid = QuickPaidCheck.IsChecked == true;
			// The same -1 guard keeps the saved reminder as it was when nothing is selected.
			if (ReminderBox.SelectedIndex >= 0) s.ReminderMinutes = ReminderTimes[ReminderBox.SelectedIndex].Minutes;
			s.ReminderSound = ReminderSoundCheck.IsChecked == true;
			s.InstagramPictures = InstagramPicturesCheck.IsChecked == true;
			s.ShowMessages = ShowMessagesCheck.IsChecked == true;
		});
		// The main window shows or hides its Messages tab.
		((MainWindow)Application.Current.MainWindow).ApplyMessagesTab();
	}

	/// <summary>Shows a test reminder now, so the look of it can be checked
	/// without waiting.</summary>
	void TestReminder_Click(object sender, RoutedEventArgs e) => Reminders.ShowTest();

	/// <summary>The default time and zone for a quick new order, saved for
	/// this PC once the box loses focus.</summary>
	void QuickDefaults_LostFocus(object sender, RoutedEventArgs e)
	{
		if (_loading) return;
		var time = Ui.Blank(QuickTimeBox.Text);
		// Blank means no default time; only non-blank text has to parse.
		if (time != null && !Ui.TryParseTime(time, out _))
		{
			Ui.Info("The default time should look like 15:00 or 3pm.");
			return;
		}
		// Focus is lost often; when neither the time nor the zone changed, nothing is saved and no
		// toast shows.
		if (time == Prefs.Current.QuickAddTime && Ui.Blank(QuickZoneBox.Text) == Prefs.Current.QuickAddZone) return;
		SaveAppearance(s =>
		{
			s.QuickAddTime = time;
			s.QuickAddZone = Ui.Blank(QuickZoneBox.Text);
		});
	}

	/// <summary>The window calls this after the theme changes, so the colours
	/// on this page are redrawn.</summary>
	public void Recolor()
	{
		DarkModeCheck.IsChecked = Prefs.Current.DarkMode;
		BuildLookPicker();
		BuildAccentPicker();
		BuildDocColorPicker();
	}

	/// <summary>Dark mode saves and redraws at once.</summary>
	void DarkMode_Click(object sender, RoutedEventArgs e)
	{
		Prefs.SaveMine(s => s.DarkMode = DarkModeCheck.IsChecked == true);
		_settings.DarkMode = DarkModeCheck.IsChecked == true;
		(Window.GetWindow(this) as MainWindow)?.ThemeChanged();
	}

	/// <summary>Saves one of this PC's own choices, makes it live, and says so.</summary>
	void SaveAppearance(Action<AppSettings> change)
	{
		// Saved for this PC right away, unlike the shared settings, which wait for Save.
		Prefs.SaveMine(change);
		// Keep the loaded settings in step, so saving everything else later
		// cannot write an old value back over this one.
		change(_settings);
		Theme.Apply();
		BuildAccentPicker();
		Ui.Toast("Saved.");
	}

	void Logo_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.webp" };
		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
		_settings.LogoPath = Pictures.ImportLogo(dialog.FileName);
		LogoBox.Text = Path.GetFileName(dialog.FileName);
		ShowLogoPreview();
	}

	void ShowLogoPreview()
	{
		LogoPreview.Source = Pictures.Thumbnail(Pictures.CachedPath(_settings.LogoPath), 112);
	}

	/// <summary>"Same as the app" first, then the label colours, black and
	/// chocolate.</summary>
	void BuildDocColorPicker()
	{
		DocColorPicker.Children.Clear();
		var options = new List<(string? Code, string Label)> { (null, "Same as the app") };
		options.AddRange(OrderColors.Labels.Select(l => (l.Hex, l.Name)));
		options.AddRange(new[] { ("#231F1C", "Black"), ("#6D4C41", "Chocolate") });
		foreach (var (code, name) in options)
		{
			// A null Documents.Color matches the null code, so "Same as the app" is ticked when no
			// colour is set.
			var selected = string.Equals(_settings.Documents.Color, code, StringComparison.OrdinalIgnoreCase);
			// "Same as the app" is drawn in the current accent colour.
			var dot = OrderActions.Swatch(Theme.Frozen(code ?? Theme.Current.Main), name, selected, () =>
			{
				_settings.Documents.Color = code;
				BuildDocColorPicker();
			});
			dot.Margin = new(0, 0, 8, 6);
			DocColorPicker.Children.Add(dot);
		}
	}

	void InvoiceDue_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (InvoiceDueBox.SelectedIndex >= 0) _settings.Documents.InvoiceDueDays = InvoiceDueChoices[InvoiceDueBox.SelectedIndex].Days;
	}

	/// <summary>
	/// Deferred so the example is built after the binding has written the typed text into the
	/// settings, not from the value before the keystroke.
	/// </summary>
	void Numbering_Changed(object sender, RoutedEventArgs e) => Dispatcher.BeginInvoke(new Action(ShowNumberingExample));

	void ShowNumberingExample()
	{
		var docs = _settings.Documents;
		var year = DateTime.Today.Year;
		NumberingExample.Text =
			$"Next: {docs.Format(DocumentKind.Quotation, _settings.NextQuoteNumber, year)}  ·  " +
			$"{docs.Format(DocumentKind.Invoice, _settings.NextInvoiceNumber, year)}  ·  " +
			$"{docs.Format(DocumentKind.Receipt, _settings.NextReceiptNumber, year)}";
	}

	/// <summary>Chooses a picture file, or returns null when cancelled.</summary>
	string? ChoosePicture()
	{
		var dialog = new OpenFileDialog { Filter = Pictures.FileFilter };
		return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
	}

	void ChooseQr_Click(object sender, RoutedEventArgs e)
	{
		if (ChoosePicture() is not { } file) return;
		_settings.Documents.QrPicture = Pictures.ImportLogo(file);
		// Adding a picture turns it on, since otherwise nothing would appear.
		_settings.Documents.ShowQr = true;
		QrBox.Text = Path.GetFileName(file);
		// Without rebinding, the Show checkbox would not tick even though ShowQr is now true.
		RefreshBindings();
	}

	void RemoveQr_Click(object sender, RoutedEventArgs e)
	{
		_settings.Documents.QrPicture = null;
		QrBox.Text = "";
	}

	void ChooseSignature_Click(object sender, RoutedEventArgs e)
	{
		if (ChoosePicture() is not { } file) return;
		_settings.Documents.SignaturePicture = Pictures.ImportLogo(file);
		_settings.Documents.ShowSignature = true;
		SignatureBox.Text = Path.GetFileName(file);
		RefreshBindings();
	}

	void RemoveSignature_Click(object sender, RoutedEventArgs e)
	{
		_settings.Documents.SignaturePicture = null;
		SignatureBox.Text = "";
	}

	/// <summary>The settings do not announce the changes made in code, so the
	/// page is bound again once a picture is added.</summary>
	void RefreshBindings()
	{
		DataContext = null;
		DataContext = _settings;
	}

	void PreviewDocument_Click(object sender, RoutedEventArgs e)
	{
		// Take the focus off the boxes so what was typed last reaches the
		// settings before the preview is made.
		FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
		// Clearing the focus makes any box still being typed in write its value into the settings
		// before the preview is made.
		Keyboard.ClearFocus();
		// The most recent order with something on it, so something shows.
		var order = Store.Orders.Where(o => o.Items.Count > 0).OrderByDescending(o => o.CreatedAt).FirstOrDefault();
		if (order == null)
		{
			Ui.Info("Add an order with a price first, then preview.");
			return;
		}
		// A quote numbered as the next one would be.
		var sample = DocumentWindow.NewFor(order, DocumentKind.Quotation);
		// Uses the next number without taking it, so previewing does not move the numbering on.
		sample.Number = _settings.Documents.Format(DocumentKind.Quotation, _settings.NextQuoteNumber, DateTime.Today.Year);
		new DocumentPreviewWindow(DocumentRenderer.Html(sample, order, _settings, true), "Preview " + sample.Number) { Owner = Window.GetWindow(this) }.ShowDialog();
	}

	void ClearLogo_Click(object sender, RoutedEventArgs e)
	{
		_settings.LogoPath = null;
		LogoBox.Text = "";
		ShowLogoPreview();
	}

	void Save_Click(object sender, RoutedEventArgs e)
	{
		// A zone price still being edited is committed first.
		ZoneFeesGrid.CommitEdit(DataGridEditingUnit.Row, true);
		if (string.IsNullOrWhiteSpace(_settings.BusinessName))
		{
			Ui.Info("Please enter your business name.");
			return;
		}
		// One copy on the server, so every computer sees the same name and logo.
		Store.SetShared(Api.Put<AppSettings>("api/settings", _settings));
		Prefs.Load();
		((MainWindow)Application.Current.MainWindow).RefreshBusinessName();
		Ui.Toast("Settings saved.");
	}

	void ShowBackupInfo()
	{
		BackupFolderText.Text = Backups.Folder;
		LastBackupText.Text = Prefs.Current.LastBackupAt is { } when ? $"Last backup: {when:dddd d MMMM yyyy}, {Prefs.Time(when)}" : "No backup yet.";
	}

	/// <summary>Auto-backup is this PC's own choice, so it saves at once.</summary>
	void AutoBackup_Changed(object sender, RoutedEventArgs e)
	{
		if (_loading || !IsInitialized) return;
		SaveAppearance(s => s.AutoBackup = AutoBackupCheck.IsChecked == true);
	}

	void ChangeBackupFolder_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFolderDialog { Title = "Choose where backups are saved", InitialDirectory = Backups.Folder };
		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
		SaveAppearance(s => s.BackupFolder = dialog.FolderName);
		ShowBackupInfo();
	}

	/// <summary>A backup can take a while, so the cursor waits while it runs.</summary>
	async void Backup_Click(object sender, RoutedEventArgs e)
	{
		// Named by local time to the minute, so backups sort by name in the order they were made.
		var path = Path.Combine(Backups.Folder, $"bakery-backup-{DateTime.Now:yyyy-MM-dd-HHmm}.zip");
		Mouse.OverrideCursor = Cursors.Wait;
		try
		{
			// The folder may not exist yet, such as on a first backup or after choosing a new
			// folder.
			Directory.CreateDirectory(Backups.Folder);
			await Backups.CreateAsync(path);
		}
		finally
		{
			Mouse.OverrideCursor = null;
		}
		ShowBackupInfo();
		Ui.Toast("Backup saved: " + Path.GetFileName(path), "Show", () => Ui.OpenExternal(Backups.Folder));
	}

	async void Restore_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog
		{
			Title = "Choose a backup to restore",
			Filter = "Bakery backup|*.zip",
			InitialDirectory = Directory.Exists(Backups.Folder) ? Backups.Folder : null
		};
		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
		if (!Ui.Confirm("Replace ALL orders, customers, prices, expenses and pictures with this backup, on every PC?\n\n" + Path.GetFileName(dialog.FileName) + "\n\nThe current data will be saved as a separate backup first, so nothing is lost."))
			return;
		Mouse.OverrideCursor = Cursors.Wait;
		try
		{
			// Refresh only when the restore reports success; a cancelled or failed one leaves the
			// page as it was.
			if (await Backups.RestoreAsync(dialog.FileName)) AfterBigChange();
		}
		finally
		{
			Mouse.OverrideCursor = null;
		}
	}

	void OpenBackupFolder_Click(object sender, RoutedEventArgs e)
	{
		Directory.CreateDirectory(Backups.Folder);
		Ui.OpenExternal(Backups.Folder);
	}

	/// <summary>After restoring an old backup, put everything back on screen;
	/// the orders and settings now come from the restored file.</summary>
	void AfterBigChange()
	{
		((MainWindow)Application.Current.MainWindow).RefreshBusinessName();
		Refresh();
	}

	void CopySheetScript_Click(object sender, RoutedEventArgs e)
	{
		if (string.IsNullOrWhiteSpace(Store.Shared.SheetKey))
		{
			// 32 hexadecimal characters in lower case; made once and then kept, so a script copied
			// earlier keeps working.
			_settings.SheetKey = System.Security.Cryptography.RandomNumberGenerator.GetHexString(32, true);
			// Saved before copying, so the key in the script is the one stored on the server; a
			// save that stopped on a message copies nothing.
			Save_Click(sender, e);
			if (string.IsNullOrWhiteSpace(Store.Shared.SheetKey)) return;
		}
		// The script file holds a "__KEY__" marker that is swapped for this key.
		var code = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "sheet-script.gs")).Replace("__KEY__", Store.Shared.SheetKey);
		Clipboard.SetText(code);
		Ui.Toast("Script copied. Paste it in the sheet's Apps Script (step 2).");
	}

	void CheckServer_Click(object sender, RoutedEventArgs e)
	{
		_ = ShowServerAsync();
	}

	bool _checking;

	async Task ShowServerAsync()
	{
		// Opening the Server section and pressing Check again can overlap; a second check while
		// one runs is dropped.
		if (_checking) return;
		_checking = true;
		ServerState.Text = "Checking…";
		ServerDot.Fill = (Brush)FindResource("LineStrong");
		ServerFacts.Children.Clear();
		try
		{
			var watch = Stopwatch.StartNew();
			ServerStatus? status = null;
			// A failed request leaves status null, which shows as "Can't reach the server" with
			// the facts still listed.
			try { status = await Api.SendAsync<ServerStatus>(HttpMethod.Get, "api/status"); }
			catch (ApiException) { }
			watch.Stop();
			var up = status != null;
			ServerDot.Fill = up ? Theme.Frozen("#2E7D32") : (Brush)FindResource("Danger");
			ServerState.Text = up ? $"Connected, answering in {watch.ElapsedMilliseconds:N0} ms" : "Can't reach the server";
			Fact("Address", Api.ServerUrl);
			Fact("Server version", status?.Version ?? "unknown");
			Fact("This PC's version", Updates.CurrentVersion);
			Fact("Last synced", Store.LastSyncedAt is { } at ? Prefs.Time(at) + " (" + Ago(at) + ")" : "not yet");
			Fact("Orders waiting to send", Store.Pending.Count == 0 ? "none" : $"{Store.Pending.Count}, sent as soon as the server answers");
			// The extra facts and the logs are asked for only when the server answered and this
			// person is the owner.
			if (up && Api.IsOwner)
			{
				var info = await Api.SendAsync<ServerInfo>(HttpMethod.Get, "api/server-info");
				Fact("Running since", $"{info.StartedAt:d MMM yyyy}, {Prefs.Time(info.StartedAt)} ({Ago(info.StartedAt)})");
				Fact("Database", info.DatabaseBytes > 0 ? info.Database + ", " + Size(info.DatabaseBytes) : info.Database);
				Fact("Stored", $"{info.Orders:N0} orders, {info.Pictures:N0} pictures, {info.People} people");
				Fact("Backups on the server", info.LastBackupAt is { } newest ? $"{info.Backups}, newest {newest:d MMM}, {Prefs.Time(newest)}" : "none yet");
				Fact("Google Sheet copy", info.SheetProblem != null ? "Problem: " + info.SheetProblem
					: info.SheetCopiedAt is { } copied ? $"Up to date at {Prefs.Time(copied)} ({Ago(copied)})"
					: string.IsNullOrWhiteSpace(Prefs.Current.SheetUrl) ? "Not set up (Settings, then Data)" : "Waiting for the first copy");
				// The warning shows below 10 GiB, that is 10,737,418,240 bytes.
				Fact("Free disk space", info.FreeDiskBytes is { } free ? Size(free) + (free < 10L * 1024 * 1024 * 1024 ? ". Running low: the server is removing its oldest backups." : "") : "unknown");
				await ShowLogsAsync();
			}
			await ShowVersionsAsync();
		}
		// The owner's server facts or logs failed: said here, and the versions still shown.
		catch (ApiException ex) { Fact("Problem", ex.Message); await ShowVersionsAsync(); }
		finally { _checking = false; }
	}

	async Task ShowLogsAsync()
	{
		var logs = await Api.SendAsync<List<PcLog>>(HttpMethod.Get, "api/logs");
		// Remember which PC's log was shown, so reloading the list keeps it selected.
		var shown = (LogPcBox.SelectedItem as ComboBoxItem)?.Tag is PcLog current ? current.Pc : null;
		LogPcBox.ItemsSource = logs.Select(l => new ComboBoxItem
		{
			Content = string.Join(" · ", new[] { l.Pc, l.User, l.Version == null ? null : "version " + l.Version, "sent " + Ago(l.SentAt) }.OfType<string>()),
			Tag = l
		}).ToList();
		// If that PC is no longer in the list, or none was shown, the first log is selected.
		LogPcBox.SelectedIndex = Math.Max(0, logs.FindIndex(l => l.Pc == shown));
	}

	void LogPc_Changed(object sender, SelectionChangedEventArgs e)
	{
		LogText.Text = (LogPcBox.SelectedItem as ComboBoxItem)?.Tag is PcLog log ? log.Text : "";
		// The newest lines are at the end of the log.
		LogText.ScrollToEnd();
	}

	void Fact(string label, string value)
	{
		var row = new DockPanel { Margin = new(0, 0, 0, 6) };
		row.Children.Add(new TextBlock { Text = label, Width = 190, Foreground = (Brush)FindResource("Muted") });
		row.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
		ServerFacts.Children.Add(row);
	}

	static string Ago(DateTime at)
	{
		var since = DateTime.Now - at;
		// Whole units, rounded down: 90 minutes gives "1 h ago", 47 hours "1 days ago".
		return since.TotalMinutes < 1 ? "just now"
			: since.TotalHours < 1 ? $"{(int)since.TotalMinutes} min ago"
			: since.TotalDays < 1 ? $"{(int)since.TotalHours} h ago"
			: $"{(int)since.TotalDays} days ago";
	}

	/// <summary>
	/// Binary units: 1.048576e6 is 1024 × 1024, so 5,242,880 bytes show as "5 MB"; from
	/// 1,073,741,824 bytes up it shows GB.
	/// </summary>
	static string Size(long bytes) => bytes < 1024 * 1024 * 1024
		? $"{bytes / 1.048576e6:0.#} MB"
		: $"{bytes / 1.073741824e9:0.#} GB";

	async void CheckUpdates_Click(object sender, RoutedEventArgs e)
	{
		CheckUpdatesButton.IsEnabled = false;
		CheckUpdatesButton.Content = "Checking…";
		try
		{
			// When the main window reports no update, this says so; otherwise that window handles
			// what follows.
			if (Window.GetWindow(this) is MainWindow main && !await main.CheckForUpdateAsync(true))
				Ui.Info("No newer version found. This PC has " + Updates.CurrentVersion + ".");
		}
		finally
		{
			CheckUpdatesButton.Content = "Check for updates";
			CheckUpdatesButton.IsEnabled = true;
		}
	}

	/// <summary>Whatever the server has, newest first, with what changed there.</summary>
	async Task ShowVersionsAsync()
	{
		VersionList.Children.Clear();
		List<VersionNote> history;
		try { history = await Api.SendAsync<List<VersionNote>>(HttpMethod.Get, "updates/version-history.json"); }
		catch (ApiException) { history = new(); }
		VersionsIntro.Text = history.Count == 0
			? "No version history on this server yet. It appears once a version is published with publish.ps1."
			: "What changed in each version, newest first.";
		var muted = (Brush)FindResource("Muted");
		for (var i = 0; i < history.Count; i++)
		{
			var note = history[i];
			var line = new TextBlock { FontWeight = FontWeights.SemiBold };
			line.Inlines.Add(new System.Windows.Documents.Run("Version " + note.Version));
			// The first entry is marked "latest", since the list comes newest first; the one
			// matching this PC gets "on this PC".
			var markers = new[] { i == 0 ? "latest" : null, note.Version == Updates.CurrentVersion ? "on this PC" : null }
				.OfType<string>();
			line.Inlines.Add(new System.Windows.Documents.Run($"   {note.Date:d MMMM yyyy}" + string.Concat(markers.Select(t => " · " + t)))
				{ FontWeight = FontWeights.Normal, Foreground = muted });
			VersionList.Children.Add(new StackPanel
			{
				Margin = new(0, 0, 0, 12),
				Children = { line, new TextBlock { Text = note.Notes, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 0) } }
			});
		}
	}

	void ChangePassword_Click(object sender, RoutedEventArgs e)
	{
		PasswordWindow.Show(Window.GetWindow(this));
	}

	/// <summary>Only this PC's login. Other people using the same computer
	/// sign in with their own account the next time the app opens.</summary>
	void SignOut_Click(object sender, RoutedEventArgs e)
	{
		if (!Ui.Confirm("Sign out on this PC? The app will close; the next person to open it signs in with their own account."))
			return;
		Api.SignOut();
		// The app closes after signing out, so no page keeps showing the old account.
		Application.Current.Shutdown();
	}

	async void ShowPeople()
	{
		var all = await Api.SendAsync<List<User>>(HttpMethod.Get, "api/users");
		PeopleList.Children.Clear();
		// Active people first (false sorts before true), then by role, then by name.
		foreach (var person in all.OrderBy(u => !u.IsActive).ThenBy(u => u.Role).ThenBy(u => u.DisplayName))
		{
			var row = new DockPanel { Margin = new(0, 0, 0, 8) };
			var edit = new Button { Content = "Edit…", Margin = new(8, 0, 0, 0) };
			// The list is loaded again after a saved edit, so changes to role or status show.
			edit.Click += (_, _) => { if (PersonWindow.Edit(person, Window.GetWindow(this))) ShowPeople(); };
			DockPanel.SetDock(edit, Dock.Right);
			row.Children.Add(edit);
			// The button docks first, so a long line is trimmed rather than
			// pushing the Edit button off the page's edge; the colours come
			// from styled runs.
			var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
			label.Inlines.Add(new System.Windows.Documents.Run(person.DisplayName) { FontWeight = FontWeights.SemiBold });
			label.Inlines.Add(new System.Windows.Documents.Run($"   {person.Username} · {person.Role}" + (person.IsActive ? "" : " · switched off")) { Foreground = (Brush)FindResource("Muted") });
			if (person.Id == Api.Me?.Id) label.Inlines.Add(new System.Windows.Documents.Run("  (you)") { Foreground = (Brush)FindResource("Muted") });
			row.Children.Add(label);
			row.Opacity = person.IsActive ? 1 : 0.6;
			PeopleList.Children.Add(row);
		}
	}

	void AddPerson_Click(object sender, RoutedEventArgs e)
	{
		if (PersonWindow.Edit(null, Window.GetWindow(this))) ShowPeople();
	}

	void Export_Click(object sender, RoutedEventArgs e)
	{
		ExportWindow.Show(Window.GetWindow(this));
	}

	async void Import_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFileDialog { Filter = "Excel spreadsheet|*.xlsx;*.xls" };
		if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
		// Turned off while importing, so the same file cannot be imported twice at once.
		ImportButton.IsEnabled = false;
		// Reading a year of monthly sheets takes a while, so the status line
		// says so and the cursor turns to a wait while it runs.
		ImportStatus.Text = "Importing… this can take a minute.";
		Mouse.OverrideCursor = Cursors.Wait;
		try
		{
			var result = await Backups.ImportSpreadsheetAsync(dialog.FileName);
			// The status line is cleared on both success and failure, before the message box
			// shows.
			ImportStatus.Text = "";
			var message = $"Imported {result.Imported:N0} orders and {result.NewCustomers:N0} new customers from {result.Sheets.Count} monthly sheets.";
			if (result.AlreadyThere > 0) message += $"\n{result.AlreadyThere:N0} orders were already imported and were skipped.";
			if (result.MissingDate > 0) message += $"\n{result.MissingDate:N0} orders had no date in the spreadsheet; they were put on the date of the order above them, with a note.";
			message += "\n\nPast orders without a ✔ were counted as paid.";
			Ui.Info(message);
		}
		catch (Exception ex)
		{
			ImportStatus.Text = "";
			Ui.Info("The spreadsheet couldn't be read:\n" + ex.Message);
		}
		finally
		{
			Mouse.OverrideCursor = null;
			ImportButton.IsEnabled = true;
		}
	}
}
