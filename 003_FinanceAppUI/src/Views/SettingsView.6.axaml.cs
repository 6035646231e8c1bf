using Avalonia.Controls;

namespace FinanceApp.UI.Views;

public partial class SettingsView : UserControl
{
}
