using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Nova.Services;
using Nova.Models;

namespace Nova.Views;

/// <summary>
/// One row in a lock list; Locked raises change notification so a bound toggle updates.
/// </summary>
public sealed class LockItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public required string Name { get; init; }
    private bool _locked;
    public bool Locked
    {
        get => _locked;
        set => SetProperty(ref _locked, value);
    }
}
