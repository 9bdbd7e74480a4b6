/*
 * Gathers single-character string constants, one per icon, under short names in one static class;
 * because they are const, each value is copied into any code that uses it at compile time.
 */
namespace Nova.Ui;

/// <summary>Segoe MDL2 Assets icon codepoints.</summary>
public static class G
{
    public const string Play = "\uE768", Pause = "\uE769", Back = "\uE72B", Search = "\uE721", Refresh = "\uE72C", Settings = "\uE713";
    public const string Star = "\uE735", StarOutline = "\uE734", Tv = "\uE7F4", Movie = "\uE8B2", Series = "\uE8F1", Guide = "\uE787";
    public const string Volume = "\uE767", Mute = "\uE74F", FullScreen = "\uE740", ExitFullScreen = "\uE73F";
    public const string Prev = "\uE892", Next = "\uE893", Rewind = "\uEB9E", Forward = "\uEB9D";
    public const string Captions = "\uE7F0", List = "\uE8FD", Grid = "\uF0E2", Lock = "\uE72E", Download = "\uE896";
    public const string Add = "\uE710", Delete = "\uE74D", Edit = "\uE70F", Timer = "\uE916", Info = "\uE946", Aspect = "\uE799";
    public const string Pip = "\uE8A7", Swap = "\uE8AB", Close = "\uE711", Wifi = "\uE701", Folder = "\uE8B7", Globe = "\uE774";
    public const string Server = "\uE968", Link = "\uE71B", Shield = "\uE83D", Alarm = "\uEA8F", Stats = "\uE9D9", More = "\uE712";
    public const string Up = "\uE70E", Down = "\uE70D", Check = "\uE73E", Cloud = "\uE753", CloudOff = "\uE7BA", Speed = "\uEC4A";
    /// <summary>
    /// Open has the same codepoint as Pip, so these two names draw one identical glyph.
    /// </summary>
    public const string Copy = "\uE8C8", Open = "\uE8A7", History = "\uE81C";
}
