namespace Nova.Models;

/// <summary>Source backend kinds.</summary>
public enum SourceType { M3U_URL, M3U_FILE, XTREAM, STALKER, JELLYFIN, PLEX }
