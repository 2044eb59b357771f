/*
 * Holds the account models: the saved profile with its panel address, the account state read at
 * sign-in, and a watch position with the completion figures that progress lists filter on.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalriTo.Core.Models;

/// <summary>A signed-in account: the activation code and the panel it resolved to.</summary>
public sealed class PlaylistProfile
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public bool UseHttps { get; init; }
    public string Username { get; init; } = "";
    public LiveStreamFormat StreamFormat { get; init; }
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// The id is the first 16 hex digits of a SHA-256 over the trimmed, upper-cased code and the
    /// trimmed username joined by a newline, so " ab12 " and "AB12" with the same user give one id.
    /// </summary>
    public static string StableId(string code, string username) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{code.Trim().ToUpperInvariant()}\n{username.Trim()}")))[..16].ToLowerInvariant();
}

public sealed class UserInfo
{
    public string Username { get; init; } = "";
    public string Status { get; init; } = "";
    public int ActiveConnections { get; init; }
    public int MaxConnections { get; init; }
    public DateTime? ExpirationDate { get; init; }
    public bool IsTrial { get; init; }
}

public sealed class PlaybackProgress
{
    public Channel Channel { get; init; } = new();
    public double PositionSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// For example, 30 of 120 seconds gives 0.25; a zero duration gives 0, and a position past the
    /// end is clamped to 1.
    /// </summary>
    public double FractionComplete => DurationSeconds > 0 ? Math.Clamp(PositionSeconds / DurationSeconds, 0, 1) : 0;
    public bool IsNearlyFinished => FractionComplete >= 0.95;
}
