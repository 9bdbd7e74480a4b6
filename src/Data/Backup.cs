/*
 * Serialises playlists, favourites, recents and settings into one JSON document, and reads such a
 * document back into the store and settings. Export builds the tree with Entry and EncodePlain,
 * which write settings as tagged {k,t,v} records. Import restores playlists first and records how
 * each backup playlist id maps to a local id. That map then rewrites the playlist ids in
 * favourites, recents, last_playlist_id and playlist_order. Settings are decoded by Decode and
 * applied by ApplyPlain, and both stores are saved only at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Nova.Models;

namespace Nova.Data;

/// Portable backup/restore ("export my data"). A versioned JSON envelope carrying playlist
/// definitions (credentials included — the file is local and the user's own), favourites,
/// recents and settings. Plain settings round-trip as typed JSON values; secure values (PIN,
/// proxy credentials) are written from an explicit list.
/// IDs are remapped on restore: a backup taken here imports cleanly alongside the rows this
/// device already has.
public static class Backup {
    /// <summary>
    /// Import rejects any document whose "app" field differs from this tag.
    /// </summary>
    private const string AppTag = "NovaIPTV";
    private const int Version = 1;

    /// The user's data as a portable JSON document.
    public static string Export(Store store, Settings s)
    {
        // exportedAt is Unix time in milliseconds, taken from UTC.
        var root = new JsonObject
        {
            ["app"] = AppTag,
            ["version"] = Version,
            ["exportedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["playlists"] = new JsonArray(store.Playlists.Select(p => (JsonNode)new JsonObject
            {
                // The backup's own playlist id is written so Import can map favourites and recents
                // that point at it to the id the playlist gets on the target device.
                ["id"] = p.Id,
                ["name"] = p.Name,
                ["sourceType"] = p.SourceType,
                ["url"] = p.Url,
                ["username"] = p.Username,
                ["password"] = p.Password,
                ["macAddress"] = p.MacAddress,
                ["epgUrl"] = p.EpgUrl,
                ["createdAt"] = p.CreatedAt,
                ["userAgent"] = p.UserAgent,
                ["httpReferrer"] = p.HttpReferrer,
                ["jellyfinLocalUrl"] = p.JellyfinLocalUrl,
                ["jellyfinRemoteUrl"] = p.JellyfinRemoteUrl,
                ["jellyfinDeviceId"] = p.JellyfinDeviceId,
                ["epgOffsetMinutes"] = p.EpgOffsetMinutes
            }).ToArray()),
            ["favorites"] = new JsonArray(store.AllFavorites.Select(f => (JsonNode)new JsonObject
            {
                // playlistId holds the backup device's id and is remapped on import.
                ["playlistId"] = f.PlaylistId,
                ["channelId"] = f.ChannelId,
                ["name"] = f.Name,
                ["streamUrl"] = f.StreamUrl,
                ["logoUrl"] = f.LogoUrl,
                ["group"] = f.Group,
                ["kind"] = f.Kind,
                ["needsStalkerResolve"] = f.NeedsStalkerResolve
            }).ToArray()),
            ["recents"] = new JsonArray(store.AllRecents.Select(r => (JsonNode)new JsonObject
            {
                // Recents also carry watch time and playback position, which Import restores with
                // UpsertRecent.
                ["playlistId"] = r.PlaylistId,
                ["channelId"] = r.ChannelId,
                ["name"] = r.Name,
                ["streamUrl"] = r.StreamUrl,
                ["logoUrl"] = r.LogoUrl,
                ["group"] = r.Group,
                ["kind"] = r.Kind,
                ["needsStalkerResolve"] = r.NeedsStalkerResolve,
                ["watchedAt"] = r.WatchedAt,
                ["positionMs"] = r.PositionMs,
                ["durationMs"] = r.DurationMs
            }).ToArray()),
            ["settings"] = new JsonObject
            {
                ["plain"] = EncodePlain(s),
                // Explicit list of secure values.
                ["secure"] = new JsonArray(
                    Entry("pin", "s", s.ParentalPin),
                    Entry("proxy_user", "s", s.ProxyUser),
                    Entry("proxy_pass", "s", s.ProxyPass))
            }
        };
        // Unset secure values produce null entries; drop them from the array.
        var secureArr = root["settings"]!["secure"]!.AsArray();
        // ToList takes a snapshot first, because removing from secureArr while enumerating it
        // directly would break the enumeration.
        foreach (var node in secureArr.Where(n => n == null).ToList())
            secureArr.Remove(node);
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// {"k":key,"t":type,"v":value} — a set stores its (possibly empty) array. Null or
    /// unknown value types yield null, and the entry is skipped.
    private static JsonNode? Entry(string k, string t, object? v)
    {
        // The type tag t is written as passed and is not checked against v. string is tested
        // before IEnumerable<string>, and a HashSet<string> setting falls into the set case.
        return v switch
        {
            bool b => new JsonObject { ["k"] = k, ["t"] = t, ["v"] = b },
            int i => new JsonObject { ["k"] = k, ["t"] = t, ["v"] = i },
            long l => new JsonObject { ["k"] = k, ["t"] = t, ["v"] = l },
            string s => new JsonObject { ["k"] = k, ["t"] = t, ["v"] = s },
            IEnumerable<string> set => new JsonObject
            {
                ["k"] = k, ["t"] = t, ["v"] = new JsonArray(set.Select(x => (JsonNode?)x).ToArray())
            },
            _ => null
        };
    }

    /// <summary>
    /// Setting values that come out null are left out of the array. On import the key is then
    /// absent and the device keeps its current value.
    /// </summary>
    private static JsonArray EncodePlain(Settings s)
    {
        var arr = new JsonArray();
        void P(string k, string t, object? v)
        {
            var e = Entry(k, t, v);
            if (e != null) arr.Add(e);
        }

        P("disclaimer_accepted", "b", s.DisclaimerAccepted);
        P("locked_groups", "ss", s.LockedGroups);
        P("auto_refresh_hours", "i", s.AutoRefreshHours);
        P("stats_default", "b", s.ShowStatsDefault);
        P("auto_reconnect", "b", s.AutoReconnect);
        P("block_without_proxy", "b", s.BlockWithoutProxy);
        P("tmdb_api_key", "s", s.TmdbApiKey);
        P("channel_preview_enabled", "b", s.ChannelPreviewEnabled);
        P("buffer_preset", "s", s.BufferPreset);
        P("max_quality", "s", s.MaxQuality);
        P("home_order", "s", s.HomeOrder);
        P("is_grid_view", "b", s.IsGridView);
        P("image_caching_enabled", "b", s.ImageCachingEnabled);
        P("playlist_order", "s", s.PlaylistOrder);
        P("last_playlist_id", "l", s.LastPlaylistId);
        P("guide_preview_expanded", "b", s.GuidePreviewExpanded);
        P("accent_color", "l", s.AccentColor);
        P("proxy_type", "s", s.ProxyType);
        P("proxy_host", "s", s.ProxyHost);
        P("proxy_port", "i", s.ProxyPort);
        return arr;
    }

    /// Rebuild from a backup document. Returns counts imported. Playlists are matched by their
    /// source key against the existing set — an existing match is updated in place (so this
    /// device's playlist id is reused), keeping repeated backups of the same sources lossless
    /// instead of duplicating them.
    public static (int Playlists, int Favorites, int History) Import(Store store, Settings s, string json)
    {
        JsonElement root;
        // Any exception while parsing becomes one ArgumentException carrying a message meant for
        // the user.
        try { root = J.Parse(json); }
        catch { throw new ArgumentException("That file isn't a valid backup"); }
        if (J.Str(root, "app") != AppTag)
            throw new ArgumentException("That file isn't a Nova IPTV backup");

        int pl = 0, fav = 0, rec = 0;
        // Backup source id → resulting local id, for the denormalised rows below.
        var idMap = new Dictionary<long, long>();
        // Playlists must be handled before favourites and recents, because those rows need idMap
        // to be complete.
        foreach (var p in J.Arr(root, "playlists"))
        {
            var incoming = new PlaylistEntity
            {
                Id = J.Long(p, "id") ?? 0,
                Name = J.Str(p, "name") ?? "Playlist",
                SourceType = J.Str(p, "sourceType") ?? "M3U_URL",
                Url = J.Str(p, "url") ?? "",
                Username = J.Str(p, "username"),
                Password = J.Str(p, "password"),
                MacAddress = J.Str(p, "macAddress"),
                EpgUrl = J.Str(p, "epgUrl"),
                CreatedAt = J.Long(p, "createdAt") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                UserAgent = J.Str(p, "userAgent"),
                HttpReferrer = J.Str(p, "httpReferrer"),
                JellyfinLocalUrl = J.Str(p, "jellyfinLocalUrl"),
                JellyfinRemoteUrl = J.Str(p, "jellyfinRemoteUrl"),
                JellyfinDeviceId = J.Str(p, "jellyfinDeviceId"),
                EpgOffsetMinutes = J.Int(p, "epgOffsetMinutes") ?? 0
            };
            // The source id is captured before incoming.Id can be overwritten by one of the
            // branches below.
            long srcId = incoming.Id;
            string key = Repository.SourceKey(incoming);
            // This is a linear scan, and the first existing playlist with the same source key
            // wins.
            var existing = store.Playlists.FirstOrDefault(x => Repository.SourceKey(x) == key);
            if (existing != null)
            {
                incoming.Id = existing.Id;
                store.RestorePlaylist(incoming);
            }
            else if (incoming.Id > 0 && store.PlaylistById(incoming.Id) == null)
            {
                // No key match — keep the source id as the local id when it's free, so
                // denormalised favourites/recents in the same document still resolve.
                store.RestorePlaylist(incoming);
            }
            else
            {
                // Id is reset to 0 when the source id is taken or not positive, so AddPlaylist
                // does not reuse it.
                incoming.Id = 0;
                store.AddPlaylist(incoming);
            }

            // A source id of 0 is never mapped, so rows pointing at playlist 0 keep 0. The mapped
            // value is whatever incoming.Id holds after the chosen branch.
            if (srcId != 0) idMap[srcId] = incoming.Id;
            pl++;
        }

        // Ids missing from the map pass through unchanged. For example, if backup playlist 5
        // matched local playlist 12 by key, idMap holds 5→12, so a favourite with playlistId 5 is
        // stored under 12, while an unmapped id 9 stays 9.
        long remap(long id) => idMap.TryGetValue(id, out var v) ? v : id;

        foreach (var f in J.Arr(root, "favorites"))
        {
            // Each favourite in the document is counted, whatever AddFavorite does with it.
            store.AddFavorite(new FavoriteEntity
            {
                PlaylistId = remap(J.Long(f, "playlistId") ?? 0),
                ChannelId = J.Str(f, "channelId") ?? "",
                Name = J.Str(f, "name") ?? "",
                StreamUrl = J.Str(f, "streamUrl") ?? "",
                LogoUrl = J.Str(f, "logoUrl"),
                Group = J.Str(f, "group") ?? "",
                Kind = J.Str(f, "kind") ?? "LIVE",
                NeedsStalkerResolve = J.Bool(f, "needsStalkerResolve")
            });
            fav++;
        }
        foreach (var r in J.Arr(root, "recents"))
        {
            // A recent without watchedAt is stamped with the import time.
            store.UpsertRecent(new RecentEntity
            {
                PlaylistId = remap(J.Long(r, "playlistId") ?? 0),
                ChannelId = J.Str(r, "channelId") ?? "",
                Name = J.Str(r, "name") ?? "",
                StreamUrl = J.Str(r, "streamUrl") ?? "",
                LogoUrl = J.Str(r, "logoUrl"),
                Group = J.Str(r, "group") ?? "",
                Kind = J.Str(r, "kind") ?? "LIVE",
                NeedsStalkerResolve = J.Bool(r, "needsStalkerResolve"),
                WatchedAt = J.Long(r, "watchedAt") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                PositionMs = J.Long(r, "positionMs") ?? 0,
                DurationMs = J.Long(r, "durationMs") ?? 0
            });
            rec++;
        }

        // The settings block is optional; without it only the rows are restored.
        var settings = J.Obj(root, "settings");
        if (settings != null)
        {
            var plain = Decode(J.Arr(settings.Value, "plain"));
            ApplyPlain(s, plain);
            // This runs after ApplyPlain, so the value remapped is the one that stands once the
            // backup's settings are applied.
            if (s.LastPlaylistId > 0) s.LastPlaylistId = remap(s.LastPlaylistId);
            // playlist_order is a comma-separated list of playlist ids; numeric entries are remapped
            // when the backup carries one, and this device's own order is left as it is otherwise.
            string? order = plain.GetValueOrDefault("playlist_order") as string;
            // For example, with idMap 5→12, the order "5,7,x" becomes "12,7,x": 7 is not mapped
            // and "x" is not numeric, so both stay. Empty segments are dropped. This overwrites
            // the raw value that ApplyPlain set.
            if (!string.IsNullOrEmpty(order))
                s.PlaylistOrder = string.Join(",", order.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => long.TryParse(x, out var id) ? remap(id).ToString() : x));
            var secure = Decode(J.Arr(settings.Value, "secure"));
            // A secure key that is present overwrites the setting even when its value decodes to
            // null. An absent key leaves the device's value in place.
            if (secure.TryGetValue("pin", out var pin)) s.ParentalPin = pin as string;
            if (secure.TryGetValue("proxy_user", out var pu)) s.ProxyUser = pu as string;
            if (secure.TryGetValue("proxy_pass", out var pp)) s.ProxyPass = pp as string;
        }
        // Settings and store are persisted only after every row and setting has been applied.
        s.Save();
        store.SaveNow();
        return (pl, fav, rec);
    }

    /// <summary>
    /// Later duplicates of a key overwrite earlier ones, and records without a "k" field are
    /// ignored. For "ss", only string elements are kept, collected into a set that drops
    /// duplicates.
    /// </summary>
    private static Dictionary<string, object> Decode(IEnumerable<JsonElement> arr)
    {
        var d = new Dictionary<string, object>();
        foreach (var e in arr)
        {
            string? k = J.Str(e, "k");
            if (k == null) continue;
            object? v = J.Str(e, "t") switch
            {
                "b" => J.Bool(e, "v"),
                "i" => J.Int(e, "v"),
                "l" => J.Long(e, "v"),
                "f" => J.Dbl(e, "v"),
                "s" => J.Str(e, "v"),
                "ss" => J.Arr(e, "v").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToHashSet(),
                _ => null
            };
            // Null values from unknown tags are stored too; ApplyPlain's Has treats them as
            // absent.
            d[k] = v!;
        }
        return d;
    }

    private static void ApplyPlain(Settings s, Dictionary<string, object> d)
    {
        // A key applies only when present with a non-null value; a value of the wrong type
        // reads as the type's default.
        bool Has(string k) => d.TryGetValue(k, out var v) && v != null;
        // Get needs the stored value's exact type. A value tagged "l" is boxed as long, so
        // Get<int?> on it returns null and the fallback applies.
        T? Get<T>(string k) => d.TryGetValue(k, out var v) && v is T t ? t : default;

        if (Has("disclaimer_accepted")) s.DisclaimerAccepted = Get<bool>("disclaimer_accepted");
        if (Has("locked_groups")) s.LockedGroups = Get<HashSet<string>>("locked_groups") ?? new HashSet<string>();
        // Hours are clamped to 1–168. For example, 200 becomes 168, 0 becomes 1, and a value of
        // the wrong type becomes 12.
        if (Has("auto_refresh_hours")) s.AutoRefreshHours = Math.Clamp(Get<int?>("auto_refresh_hours") ?? 12, 1, 168);
        if (Has("stats_default")) s.ShowStatsDefault = Get<bool>("stats_default");
        if (Has("auto_reconnect")) s.AutoReconnect = Get<bool>("auto_reconnect");
        if (Has("block_without_proxy")) s.BlockWithoutProxy = Get<bool>("block_without_proxy");
        if (Has("tmdb_api_key")) s.TmdbApiKey = Get<string>("tmdb_api_key");
        if (Has("channel_preview_enabled")) s.ChannelPreviewEnabled = Get<bool>("channel_preview_enabled");
        if (Has("buffer_preset")) s.BufferPreset = Get<string>("buffer_preset") ?? "BALANCED";
        if (Has("max_quality")) s.MaxQuality = Get<string>("max_quality") ?? "AUTO";
        if (Has("home_order")) s.HomeOrder = Get<string>("home_order");
        if (Has("is_grid_view")) s.IsGridView = Get<bool>("is_grid_view");
        if (Has("image_caching_enabled")) s.ImageCachingEnabled = Get<bool>("image_caching_enabled");
        if (Has("playlist_order")) s.PlaylistOrder = Get<string>("playlist_order");
        // If the value is of the wrong type, the fallback is -1, and the remap in Import only
        // touches ids greater than 0.
        if (Has("last_playlist_id")) s.LastPlaylistId = Get<long?>("last_playlist_id") ?? -1L;
        if (Has("guide_preview_expanded")) s.GuidePreviewExpanded = Get<bool>("guide_preview_expanded");
        if (Has("accent_color")) s.AccentColor = Get<long?>("accent_color") ?? 0xFF00E5A0L;
        if (Has("proxy_type")) s.ProxyType = Get<string>("proxy_type") ?? "NONE";
        if (Has("proxy_host")) s.ProxyHost = Get<string>("proxy_host");
        if (Has("proxy_port")) s.ProxyPort = Get<int?>("proxy_port") ?? 8080;
    }
}
