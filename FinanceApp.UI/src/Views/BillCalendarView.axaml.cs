/*
 * Code-behind for an Avalonia user control whose layout and content are all defined in its paired
 * XAML markup.
 */
using FinanceApp.UI;
using FinanceApp.UI.Services;
using FinanceApp.UI.ViewModels;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace FinanceApp.UI.Views;

public partial class BillCalendarView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired markup, so it must run here before the control's
    /// content exists.
    /// </summary>
    public BillCalendarView() => InitializeComponent();
}
