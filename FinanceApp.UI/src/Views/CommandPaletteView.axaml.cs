using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

/// <summary>
/// Search palette view; keys and taps are forwarded to a CommandPaletteViewModel taken from
/// DataContext.
/// </summary>
public partial class CommandPaletteView : UserControl
{
    public CommandPaletteView()
    {
        InitializeComponent();

        // Focus the query box once the control is loaded: when this control is attached, its
        // children are not yet, and an unattached box cannot take focus.
        this.Loaded += (_, _) =>
        {
            // Looks the box up by name, because the QueryBox field is only assigned by the
            // InitializeComponent(bool) overload.
            this.FindControl<TextBox>("QueryBox")?.Focus();
        };
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Handle keyboard navigation: Up/Down to move selection, Enter to execute, Escape to close.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (DataContext is not CommandPaletteViewModel vm)
        {
            // Without the expected view model, every key gets default handling.
            base.OnKeyDown(e);
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                vm.MoveDownCommand.Execute(null);
                // Marking the key handled stops it from bubbling further up the visual tree.
                e.Handled = true;
                break;

            case Key.Up:
                vm.MoveUpCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.Enter:
                vm.ExecuteSelectedCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.Escape:
                vm.CloseCommand.Execute(null);
                e.Handled = true;
                break;

            default:
                base.OnKeyDown(e);
                break;
        }
    }

    /// <summary>
    /// Handle tapping (clicking) on a result item directly.
    /// </summary>
    private void OnResultTapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored while DataContext is not the palette view model.
        if (DataContext is not CommandPaletteViewModel vm)
            return;

        // Only execute if a valid item is selected
        if (vm.SelectedIndex < 0)
            return;

        // Runs whatever SelectedIndex points at, so the tap relies on the ListBox having already
        // selected the item.
        vm.ExecuteSelectedCommand.Execute(null);
        e.Handled = true;
    }
}
