/*
 * Wraps one Episode for binding: its number, title, plot and duration are read from the episode,
 * while progress, the watched flag and the download text are set separately and raise change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Nova.Models;
using Nova.Ui;

namespace Nova.Views;

/// <summary>One episode in a series' episode list, with its own progress,
/// watched flag and download text.</summary>
public sealed class EpisodeItem : ObservableObject
{
    private double _progress;
    private bool _watched;
    private string _dl = "";
    public EpisodeItem(Episode ep) => Episode = ep;
    public Episode Episode { get; }
    /// <summary>
    /// The "00" format pads to two digits, so episode 3 shows as "03".
    /// </summary>
    public string NumberText => Episode.Number.ToString("00");
    public string Title => Episode.Title;
    public string Plot => Episode.Plot;
    public string DurationText => Fmt.Mins(Episode.DurationSecs);
    /// <summary>
    /// InProgress is computed from _progress, so it is notified by hand; moving from 0 to 0.4 flips
    /// it to true.
    /// </summary>
    public double Progress { get => _progress; set { SetProperty(ref _progress, value); OnPropertyChanged(nameof(InProgress)); } }
    public bool InProgress => _progress > 0;
    public bool Watched { get => _watched; set => SetProperty(ref _watched, value); }
    public string DownloadText { get => _dl; set => SetProperty(ref _dl, value); }
}
