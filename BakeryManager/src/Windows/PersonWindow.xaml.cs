/*
 * Opens as a modal dialog through Edit, either to create a user when no person is given or to
 * change an existing one. Save_Click posts a new-user request or puts an update to the server,
 * then closes with a true result so the caller knows something was saved. The role list is
 * filtered per person, and RoleBox's indexes map straight into that filtered array.
 */
using BakeryManager.Data;
using BakeryManager.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BakeryManager.Windows;

/// <summary>Add a staff member or change their role or password.</summary>
public partial class PersonWindow : Window
{
    // A driver account is only offered when the person already is one: drivers don't use this app.
    private static readonly (Role Role, string Label)[] AllRoles =
    {
        (Role.Staff, "Staff: orders, calendar, messages, quotes and invoices"),
        (Role.Admin, "Admin: also sales, costs, payments and settings"),
        (Role.Owner, "Owner: everything, including people and backups"),
        (Role.Driver, "Driver: only today's deliveries, on a phone (not this app)")
    };
    /// <summary>
    /// Filtered copy of AllRoles for this person, in the same order as RoleBox's items, so a
    /// selected index is also an index into this array.
    /// </summary>
    private readonly (Role Role, string Label)[] Roles;
    private readonly User? _person;

    /// <summary>Change someone's details or start a new person. True if anything was saved.</summary>
    public static bool Edit(User? person, Window owner) =>
        new PersonWindow(person) { Owner = owner }.ShowDialog() == true;

    private PersonWindow(User? person)
    {
        InitializeComponent();
        _person = person;
        Roles = AllRoles.Where(r => r.Role != Role.Driver || person?.Role == Role.Driver).ToArray();
        RoleBox.ItemsSource = Roles.Select(r => r.Label).ToList();
        // FindIndex returns -1 when no role matches, as for a new person whose role is null, so
        // Max(0, ...) falls back to the first entry, Staff.
        RoleBox.SelectedIndex = Math.Max(0, Array.FindIndex(Roles, r => r.Role == person?.Role));
        if (person is not null)
        {
            Title = "Edit " + person.DisplayName;
            NameBox.Text = person.DisplayName;
            UsernameBox.Text = person.Username;
            UsernameBox.IsEnabled = false; // people sign in with this
            PasswordLabel.Text = "New password (leave blank to keep theirs)";
            ActiveCheck.IsChecked = person.IsActive;
            SaveButton.Content = "Save";
        }
        else ActiveCheck.Visibility = Visibility.Collapsed;
        Loaded += delegate { NameBox.Focus(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Max keeps a SelectedIndex of -1 (nothing chosen) from indexing outside the array,
        // falling back to the first role.
        var role = Roles[Math.Max(0, RoleBox.SelectedIndex)].Role;
        if (_person is null)
        {
            Api.Post<User>("api/users", new NewUserRequest(NameBox.Text.Trim(),
                UsernameBox.Text.Trim(), PasswordBox.Password, role));
            Ui.Toast($"Added {NameBox.Text.Trim()}. They can sign in with the username \"{UsernameBox.Text.Trim().ToLowerInvariant()}\".");
        }
        else
        {
            // Asks first when the signed-in user gives themselves a role other than Owner or
            // unticks active on their own record; declining returns before anything is sent and
            // leaves the dialog open.
            if (_person.Id == Api.Me?.Id && (role != Role.Owner || ActiveCheck.IsChecked != true)
                && !Ui.Confirm("You're changing your own access. You may lose the owner's screens. Continue?"))
                return;
            // An empty password box sends null rather than an empty string, matching the "leave
            // blank to keep theirs" label.
            Api.Put<User>($"api/users/{_person.Id}", new UpdateUserRequest(NameBox.Text.Trim(), role,
                ActiveCheck.IsChecked == true, PasswordBox.Password.Length > 0 ? PasswordBox.Password : null));
            Ui.Toast("Saved " + NameBox.Text.Trim() + ".");
        }
        DialogResult = true;
    }
}
