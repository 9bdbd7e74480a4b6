using System.Windows.Input;

namespace Nova.Views;

/// <summary>A screen in MainWindow's stack. Each member has a body, so a screen implements only
/// what it uses.</summary>
public interface INavView
{
    /// <summary>The rail button this screen lights; null hides the rail.</summary>
    string? RailKey => null;
    void OnShown() { }
    void OnHidden() { }
    /// <summary>First refusal on a key pressed anywhere in the window; true when handled.</summary>
    bool HandleKey(KeyEventArgs e) => false;
}
