/*
 * Lists active application users and drives an add/edit dialog whose fields are bound to
 * observable properties. The constructor starts a load without awaiting it. AddUser and
 * EditUserAsync fill the edit fields and open the dialog, and SaveUserAsync validates them, writes
 * through the shared AppDbContext and reloads. Deleting only clears IsActive, so the user leaves
 * the list but stays in the database. Saving and deleting both rebuild Users from the database
 * rather than patching the collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FinanceApp.Data;
using FinanceApp.Data.Models;
using FinanceApp.Services;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace FinanceApp.UI.ViewModels;

/// <summary>
/// Flat display record built by MapToItem, with PinStatus derived from HasPin.
/// </summary>
public class AppUserItem
{
    public String FullName    { get; set; } = "";
    public String Email       { get; set; } = "";
    public String Role        { get; set; } = "";
    public Int32  Id          { get; set; }
    public String Initials    { get; set; } = "";
    public String AvatarColor { get; set; } = "#1E6EC8";
    public String RoleBadgeColor { get; set; } = "#718096";
    public Boolean HasPin     { get; set; }
    public String PinStatus   => HasPin ? "PIN set" : "No PIN";
}

public partial class UserManagementViewModel : ObservableObject
{
    private readonly AppDbContext _db;

    /// <summary>
    /// Order matters because EditRoleIndex indexes into this array, so index 2 is Viewer, the
    /// default for new users.
    /// </summary>
    public static readonly String[] Roles = ["Owner", "Editor", "Viewer"];
    public static readonly String[] AvatarColors = ["#1E6EC8", "#1A7A3C", "#C0392B", "#B45309", "#7B3FA0", "#0E7490"];

    public ObservableCollection<AppUserItem> Users { get; } = new();

    // Dialog state
    [ObservableProperty] private Boolean _showDialog;
    /// <summary>
    /// DialogTitle depends on this flag, so changing it also notifies DialogTitle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DialogTitle))]
    private Boolean _isEditMode;
    [ObservableProperty] private String  _dialogError = "";
    [ObservableProperty] private Int32   _editId;
    [ObservableProperty] private String  _editFullName  = "";
    [ObservableProperty] private String  _editEmail     = "";
    [ObservableProperty] private Int32   _editRoleIndex = 2;
    /// <summary>
    /// Holds only newly typed digits; the stored hash is never loaded back, and a blank value on
    /// save keeps the existing PinHash.
    /// </summary>
    [ObservableProperty] private String  _editPin       = "";
    [ObservableProperty] private String  _editAvatarColor = "#1E6EC8";

    public String DialogTitle => IsEditMode ? "Edit User" : "Add User";

    public UserManagementViewModel(AppDbContext db)
    {
        _db = db;
        // The constructor returns before this load finishes, so Users fills in afterwards.
        _ = LoadAsync();
    }

    [RelayCommand] public async Task LoadAsync()
    {
        // Ordering by creation time keeps the list order stable across reloads.
        var users = await _db.AppUsers.Where(u => u.IsActive).OrderBy(u => u.CreatedAt).ToListAsync();
        Users.Clear();
        foreach (var u in users) Users.Add(MapToItem(u));
    }

    [RelayCommand] private void AddUser()
    {
        IsEditMode     = false;
        EditId         = 0;
        EditFullName   = "";
        EditEmail      = "";
        EditRoleIndex  = 2;
        EditPin        = "";
        EditAvatarColor = "#1E6EC8";
        DialogError    = "";
        ShowDialog     = true;
    }

    [RelayCommand] private async Task EditUserAsync(AppUserItem item)
    {
        var user = await _db.AppUsers.FindAsync(item.Id);
        if (user is null) return;
        IsEditMode      = true;
        EditId          = user.Id;
        EditFullName    = user.FullName;
        EditEmail       = user.Email;
        // A stored role not in Roles gives -1, and SaveUserAsync clamps that to 0, so saving
        // without picking a role would store "Owner".
        EditRoleIndex   = Array.IndexOf(Roles, user.Role);
        EditPin         = "";
        EditAvatarColor = user.AvatarColor;
        DialogError     = "";
        ShowDialog      = true;
    }

    [RelayCommand] private async Task SaveUserAsync()
    {
        DialogError = "";
        if (string.IsNullOrWhiteSpace(EditFullName))
        {
            DialogError = "Full name is required.";
            return;
        }

        // A blank PIN passes; otherwise it must be exactly four digits, so "123" and "12a4" are
        // rejected.
        if (!string.IsNullOrWhiteSpace(EditPin)
            && (EditPin.Length != 4 || !EditPin.All(char.IsDigit)))
        {
            DialogError = "PIN must be exactly 4 digits.";
            return;
        }

        AppUser user;
        if (IsEditMode)
        {
            user = await _db.AppUsers.FindAsync(EditId) ?? new AppUser();
        }
        else
        {
            user = new AppUser();
            // New users are added to the context before their fields are set, and SaveChangesAsync
            // then inserts them.
            _db.AppUsers.Add(user);
        }

        user.FullName    = EditFullName.Trim();
        user.Email       = EditEmail.Trim();
        user.Role        = Roles[Math.Clamp(EditRoleIndex, 0, Roles.Length - 1)];
        user.AvatarColor = EditAvatarColor;
        // Saving always marks the user active again.
        user.IsActive    = true;

        if (!string.IsNullOrWhiteSpace(EditPin))
        {
            user.PinHash = PinHasher.HashPin(EditPin);
        }

        await _db.SaveChangesAsync();
        // The dialog closes only after the save has completed.
        ShowDialog = false;
        await LoadAsync();
    }

    [RelayCommand] private async Task DeleteUserAsync(AppUserItem item)
    {
        var user = await _db.AppUsers.FindAsync(item.Id);
        if (user is not null)
        {
            // Soft delete: the row stays in the database but LoadAsync filters it out.
            user.IsActive = false;
            await _db.SaveChangesAsync();
        }
        await LoadAsync();
    }

    [RelayCommand] private void CancelDialog() => ShowDialog = false;

    /// <summary>
    /// A blank email shows as "No email". Any role other than Owner or Editor gets the gray badge
    /// color.
    /// </summary>
    private static AppUserItem MapToItem(AppUser u) => new()
    {
        Id          = u.Id,
        FullName    = u.FullName,
        Email       = string.IsNullOrWhiteSpace(u.Email) ? "No email" : u.Email,
        Role        = u.Role,
        Initials    = u.Initials,
        AvatarColor = u.AvatarColor,
        HasPin      = !string.IsNullOrWhiteSpace(u.PinHash),
        RoleBadgeColor = u.Role == "Owner" ? "#1C3A5F" : u.Role == "Editor" ? "#1A7A3C" : "#718096",
    };
}
