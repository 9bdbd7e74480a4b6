using CommunityToolkit.Mvvm.ComponentModel;
using Nova.Models;

namespace Nova.Views;

/// <summary>One channel, film or series in Browse, Search and the player's channel drawer.</summary>
public sealed class ChannelItem : ObservableObject
{
    private bool _favorite, _selected;
    private int? _downloadPct;
    private string? _note;

    public ChannelItem(Channel channel, bool isFavorite, Programme? now)
    {
        Channel = channel;
        _favorite = isFavorite;
        Now = now;
    }

    public Channel Channel { get; }
    public string Name => Channel.Name;
    public string? LogoUrl => Channel.LogoUrl;
    /// <summary>The programme on now; null for films and series, or without a guide.</summary>
    public Programme? Now { get; }

    public bool IsFavorite { get => _favorite; set => SetProperty(ref _favorite, value); }
    public bool IsSelected { get => _selected; set => SetProperty(ref _selected, value); }
    /// <summary>The download's percent while one runs; null hides it.</summary>
    public int? DownloadPct { get => _downloadPct; set => SetProperty(ref _downloadPct, value); }
    /// <summary>A line under the name, such as "On now · …" in Search.</summary>
    public string? Note { get => _note; set => SetProperty(ref _note, value); }
}

/// <summary>One entry of Browse's category list.</summary>
public sealed class CategoryItem : ObservableObject
{
    private bool _selected;

    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public int Count { get; init; }
    public bool Locked { get; init; }
    public bool IsSelected { get => _selected; set => SetProperty(ref _selected, value); }
}

/// <summary>One row of cards in Browse's grid.</summary>
public sealed class RowOf<T>(List<T> items)
{
    public List<T> Items { get; } = items;
}
