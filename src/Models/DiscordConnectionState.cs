/*
 * Two data shapes for a Discord link: the connection status shown to the user, whose defaults are
 * the not-connected texts, and a share destination whose JSON names are snake_case through
 * JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace SelreFen.Models;

public sealed class DiscordConnectionState
{
    public bool Configured { get; set; }
    public bool Connected { get; set; }
    public string Status { get; set; } = "NOT CONNECTED";
    public string DisplayName { get; set; } = "Not connected";
    public string DiscordUserId { get; set; } = "";
    public string Detail { get; set; } = "Connect Discord to share Alvinia content and prepare community features.";
}

public sealed class DiscordShareDestination
{
    [JsonPropertyName("guild_id")]
    public string GuildId { get; set; } = string.Empty;
    [JsonPropertyName("guild_name")]
    public string GuildName { get; set; } = "Discord Server";
    [JsonPropertyName("channel_id")]
    public string ChannelId { get; set; } = string.Empty;
    [JsonPropertyName("channel_name")]
    public string ChannelName { get; set; } = "Alvinia Channel";
    /// <summary>
    /// Joins both names; for example, guild "Racing" and channel "general" give "Racing  •
    /// #general", with two spaces on each side of the bullet.
    /// </summary>
    public string DisplayName => GuildName + "  •  #" + ChannelName;
}
