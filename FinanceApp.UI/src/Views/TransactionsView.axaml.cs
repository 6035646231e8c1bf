/*
 * Code-behind that links the transactions view model to the platform's file dialogs and turns
 * pointer presses on rows into selection toggles while bulk mode is on. Whenever the DataContext
 * becomes a TransactionsViewModel, it assigns two delegates the view model can await to get an
 * import or export file path. Each delegate yields null when the dialog is cancelled or the
 * control has no top-level window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class TransactionsView : UserControl
{
    public TransactionsView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // Registered on the control itself for Direct and Bubble routing, so presses raised inside
        // any row reach this one handler; presses a child already handled are not delivered.
        AddHandler(PointerPressedEvent, OnRowPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Outside bulk mode the press is left unhandled, so normal clicking behaviour applies.
        if (DataContext is not TransactionsViewModel vm || !vm.IsBulkMode)
            return;

        // Walk up the visual tree from the clicked element to find the enclosing
        // ContentPresenter, whose DataContext is the TransactionRowItem for the click target.
        Visual? src = e.Source as Visual;
        while (src is not null)
        {
            if (src is ContentPresenter cp && cp.DataContext is TransactionRowItem row)
            {
                vm.ToggleRowSelectionCommand.Execute(row);
                // Marking the press handled keeps it from bubbling further to ancestors and being
                // processed twice.
                e.Handled = true;
                break;
            }
            src = src.GetVisualParent() as Visual;
        }
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is not TransactionsViewModel vm) return;

        // These lambdas capture this view, and they are reassigned on every DataContext change, so
        // each new view model gets its own pair.
        vm.PickImportFileAsync = async () =>
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // A view not attached to a window yields null, just as a cancelled dialog does.
            if (topLevel is null) return null;

            var storageProvider = topLevel.StorageProvider;

            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select bank statement file",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Bank statements")
                    {
                        Patterns = new[] { "*.ofx", "*.qfx", "*.csv" }
                    },
                    new FilePickerFileType("All files")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });

            // With AllowMultiple false the list holds at most one file; an empty list means the
            // dialog was cancelled.
            return files.Count > 0 ? files[0].Path.LocalPath : null;
        };

        vm.PickExportFileAsync = async defaultName =>
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return null;

            var storageProvider = topLevel.StorageProvider;

            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save transactions as CSV",
                SuggestedFileName = defaultName,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("CSV file") { Patterns = new[] { "*.csv" } }
                }
            });

            return file?.Path.LocalPath;
        };
    }
}
