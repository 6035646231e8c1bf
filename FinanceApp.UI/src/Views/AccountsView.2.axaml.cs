/*
 * Defines the accounts view, which loads its markup when constructed and keeps one shared template
 * that shows each item by its Name.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using FinanceApp.Core.Entities;
using FinanceApp.Services.Interfaces;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class AccountsView : UserControl
{
    /// <summary>
    /// The factory ignores both of its arguments, because the Name binding resolves against the
    /// DataContext of each generated item.
    /// </summary>
    private static readonly FuncDataTemplate<object> AccountItemTemplate = new((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name")
        });

    public AccountsView()
    {
        InitializeComponent();
    }
}
