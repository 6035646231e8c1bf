using Avalonia.Controls.Templates;

namespace FinanceApp.UI.Views;

public partial class RecurringView
{
    // The row builders of the other pieces, as public templates the markup can reach with x:Static.
    public static readonly FuncDataTemplate<object> RecurringRowTemplate =
        new((_, _) => BuildRecurringRow());

    public static readonly FuncDataTemplate<object> ArchivedItemTemplate =
        new((_, _) => BuildArchivedItem());
}
