/*
 * Loads the saved accounts, passwords and active id once, at construction, from profiles.json, and
 * writes the whole set back after each change; lookups read the copy in memory.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

/// <summary>The accounts signed in on this machine, with their passwords, and the active one.</summary>
public sealed class ProfileStore
{
    private sealed class Saved
    {
        public List<PlaylistProfile> Profiles { get; set; } = new();
        public Dictionary<string, string> Passwords { get; set; } = new();
        public string? ActiveId { get; set; }
    }

    private static string FilePath => Path.Combine(AppPaths.Root, "profiles.json");
    private readonly Saved _saved = JsonFile.Read<Saved>(FilePath);

    public IReadOnlyList<PlaylistProfile> Profiles => _saved.Profiles;

    /// <summary>
    /// Null when no account is active or when the active id matches no saved profile.
    /// </summary>
    public PlaylistProfile? ActiveProfile => _saved.Profiles.FirstOrDefault(p => p.Id == _saved.ActiveId);

    public string? Password(PlaylistProfile profile) => _saved.Passwords.GetValueOrDefault(profile.Id);

    public PlaylistProfile? FindMatching(string code, string username) =>
        _saved.Profiles.FirstOrDefault(p =>
            string.Equals(p.DisplayName, code.Trim(), StringComparison.OrdinalIgnoreCase) && p.Username == username.Trim());

    internal void SaveActive(PlaylistProfile profile, string password)
    {
        // Removing by id first replaces an earlier save of the same account instead of duplicating
        // it; the fresh copy goes to the end of the list.
        _saved.Profiles.RemoveAll(p => p.Id == profile.Id);
        _saved.Profiles.Add(profile);
        _saved.Passwords[profile.Id] = password;
        _saved.ActiveId = profile.Id;
        JsonFile.Write(FilePath, _saved);
    }

    internal void ClearActive()
    {
        // Profiles and passwords stay saved; only the active choice is cleared.
        _saved.ActiveId = null;
        JsonFile.Write(FilePath, _saved);
    }
}
