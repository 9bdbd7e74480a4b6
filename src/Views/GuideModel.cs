/*
 * Models a programme guide grid in which each channel row holds cells placed by X and width, and
 * only the cells overlapping a shared horizontal window are shown. GuideWindow stores the window
 * bounds and bumps a version on each Set. Each GuideRow compares that version with the one it last
 * saw. Cells are built once, on first access, through a function supplied by the caller.
 * ShownCells is then created from those cells and afterwards patched in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Nova.Models;

namespace Nova.Views;

public sealed class GuideCell : ObservableObject
{
    private bool _rem;
    private bool _sched;
    private bool _focused;

    public required Programme Prog { get; init; }
    public required Channel Channel { get; init; }
    public required int Number { get; init; }

    public double X { get; init; }
    public double W { get; init; }
    public double ElapsedW { get; set; }

    public string Title => Prog.Title;
    public string TimeText => Prog.TimeRange;
    public string Tip => $"{Prog.Title}\n{Prog.TimeRange}";

    public bool IsLive { get; init; }
    public bool IsPast { get; init; }
    public bool CanCatchup { get; init; }
    public System.Windows.Media.Brush GenreBrush { get; init; } = System.Windows.Media.Brushes.Gray;

    public bool HasReminder { get => _rem; set => SetProperty(ref _rem, value); }
    public bool IsScheduled { get => _sched; set => SetProperty(ref _sched, value); }
    public bool IsFocused { get => _focused; set => SetProperty(ref _focused, value); }
}

public sealed class GuideWindow
{
    public double Left { get; private set; }
    /// <summary>
    /// Left defaults to zero and Right to double.MaxValue, so before the first Set every cell whose
    /// right edge is at least zero counts as in the window.
    /// </summary>
    public double Right { get; private set; } = double.MaxValue;
    public int Version { get; private set; }

    public void Set(double left, double right)
    {
        Left = left;
        Right = right;
        // Even a Set with unchanged bounds makes every row treat its shown list as stale.
        Version++;
    }
}

/// <summary>
/// A row builds its cells lazily; its ShownCells holds only the ones in
/// the current timeline window.
/// </summary>
public sealed class GuideRow : ObservableObject
{
    private readonly GuideWindow _window;
    private readonly Func<GuideRow, List<GuideCell>> _build;
    private List<GuideCell>? _cells;
    private ObservableCollection<GuideCell>? _shown;
    private int _shownVersion;

    public GuideRow(int number, Channel ch, GuideWindow window, Func<GuideRow, List<GuideCell>> build)
    {
        _window = window;
        _build = build;
        Number = number;
        Channel = ch;
        _shownVersion = -1;
    }

    public int Number { get; }
    public Channel Channel { get; }
    public string NumberText => Number.ToString("000");
    public List<GuideCell> Cells => _cells ??= _build(this);

    /// <summary>
    /// Both edges are inclusive: with Left=130, a cell at X=100 and W=30 still counts as in the
    /// window.
    /// </summary>
    private bool InWindow(GuideCell c) =>
        c.X + c.W >= _window.Left && c.X <= _window.Right;

    public ObservableCollection<GuideCell> ShownCells
    {
        get
        {
            if (_shown is null)
            {
                _shown = new ObservableCollection<GuideCell>(Cells.Where(InWindow));
                _shownVersion = _window.Version;
            }
            else if (_shownVersion != _window.Version) WindowMoved();
            return _shown;
        }
    }

    /// <summary>
    /// Returns null until Cells is first read, without triggering the build.
    /// </summary>
    public List<GuideCell>? BuiltCells => _cells;

    /// <summary>The timeline scrolled: drop cells that left the strip and add
    /// freshly built ones that entered it, without touching the rest.</summary>
    public void WindowMoved()
    {
        if (_shown is null || _shownVersion == _window.Version) return;
        _shownVersion = _window.Version;
        // The loop walks backwards so that RemoveAt does not shift indices it has not yet visited.
        for (int i = _shown.Count - 1; i >= 0; i--)
            if (!InWindow(_shown[i])) _shown.RemoveAt(i);
        var have = _shown.ToHashSet();
        // Newly entered cells are appended, so the shown order can drift from the order of Cells.
        foreach (var c in Cells)
            if (InWindow(c) && !have.Contains(c)) _shown.Add(c);
    }
}
