/*
 * Builds part of an Avalonia view for an AI planner: it finds named controls from the loaded
 * markup, connects the generate button to the view model and supplies two item templates built in
 * code. The constructor loads the markup and attaches the click handler. InitControls must be
 * called separately to fill the control fields, which stay null until then or when a name is
 * absent. The click handler takes the DataContext as AiPlannerViewModel and awaits its generation.
 * The templates bind each row's text to properties of its item and take most colors from dynamic
 * resources.
 */
using System;
using FinanceApp.UI.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FinanceApp.UI.Views;

public partial class AIPlannerView : UserControl
{
    // Controls
    private TextBlock? _statusText;
    private Border? _statusDot;
    private Border? _freeBanner;
    private StackPanel? _metrics;
    private StackPanel? _plan;
    private StackPanel? _questions;
    private StackPanel? _actions;
    private TextBlock? _tipText;
    private Button? _generateBtn;
    private TextBlock? _generateErr;
    private Button? _generateBtn2;
    private TextBlock? _runningLabel;
    private Button? _step1Btn, _step2Btn;
    private StackPanel? _step1, _step2;

    // Item templates
    private static readonly FontFamily SegoeUi = new("Segoe UI");
    /// <summary>
    /// A fixed brush rather than a resource lookup, so the badge text keeps this color whatever
    /// resources the theme supplies.
    /// </summary>
    private static readonly IBrush AccentText = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1E6EC8));

    /// <summary>Row for a prioritized action: category, reason and target.</summary>
    internal static readonly FuncDataTemplate<object> ActionItemTemplate =
        new((_, _) => BuildActionItem());

    /// <summary>Numbered line of text with a round number badge.</summary>
    internal static readonly FuncDataTemplate<object> NumberedItemTemplate =
        new((_, _) => BuildNumberedItem());

    public AIPlannerView()
    {
        // Must run before any FindControl call, because the named controls exist only once the
        // markup is loaded.
        InitializeComponent();
        var btn = this.FindControl<Button>("BtnGenerate");
        // FindControl returns null when no control has this name, and the handler is then simply
        // not attached.
        if (btn != null) btn.Click += OnGenerateClick;
    }

    /// <summary>
    /// Repeats the name lookups into fields; callers must invoke it after construction, and each
    /// field whose name is missing stays null.
    /// </summary>
    public void InitControls()
    {
        _statusText    = this.FindControl<TextBlock>("AiStatusText");
        _statusDot     = this.FindControl<Border>("AiStatusDot");
        _freeBanner    = this.FindControl<Border>("BannerFree");
        _metrics       = this.FindControl<StackPanel>("AiMetrics");
        _plan          = this.FindControl<StackPanel>("AiPlan");
        _questions     = this.FindControl<StackPanel>("AiQuestions");
        _actions       = this.FindControl<StackPanel>("AiActions");
        _tipText       = this.FindControl<TextBlock>("AiTipText");
        _generateBtn   = this.FindControl<Button>("BtnGenerate");
        _generateErr   = this.FindControl<TextBlock>("GenerateError");
        _generateBtn2  = this.FindControl<Button>("BtnGenerate2");
        _runningLabel  = this.FindControl<TextBlock>("GenerateRunning");
    }

    private async void OnGenerateClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as AiPlannerViewModel;
        // Without a view model of this type the click does nothing.
        if (vm == null) return;
        // The count logs as 0 when PreselectedOptions is null.
        Console.WriteLine($"[AIPlannerView] Generate clicked; PreselectedOptions={vm.PreselectedOptions?.Count ?? 0}");
        try
        {
            // Exceptions are caught here because nothing can await an async void handler, so an
            // escaping one would not reach any caller.
            await vm.GenerateAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AIPlannerView] exception: " + ex);
        }
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A dynamic resource binding resolves the key through the target's resource lookup and
        // updates when that resource changes.
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static Control BuildActionItem()
    {
        // The bottom-only border draws a separator line under each action row.
        var row = new Border
        {
            Padding = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 0, 0, 4)
        };
        BindResource(row, Border.BorderBrushProperty, "BorderLight");

        // The star column gives the texts the remaining width so they wrap, while the Auto column
        // sizes to the target badge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Child = grid;

        var texts = new StackPanel { Spacing = 1 };
        Grid.SetColumn(texts, 0);
        grid.Children.Add(texts);

        var category = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            FontFamily = SegoeUi
        };
        // Category, Why and Target are bound by name against each item's data context, so the item
        // type must expose these property names.
        category.Bind(TextBlock.TextProperty, new Binding("Category"));
        BindResource(category, TextBlock.ForegroundProperty, "PrimaryText");
        texts.Children.Add(category);

        var why = new TextBlock
        {
            FontSize = 10,
            FontFamily = SegoeUi,
            TextWrapping = TextWrapping.Wrap
        };
        why.Bind(TextBlock.TextProperty, new Binding("Why"));
        BindResource(why, TextBlock.ForegroundProperty, "MutedText");
        texts.Children.Add(why);

        var targetBadge = new Border
        {
            Padding = new Thickness(8, 3),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(targetBadge, 1);
        BindResource(targetBadge, Border.BackgroundProperty, "InfoBg");
        grid.Children.Add(targetBadge);

        var target = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = AccentText,
            FontFamily = SegoeUi
        };
        target.Bind(TextBlock.TextProperty, new Binding("Target"));
        targetBadge.Child = target;

        return row;
    }

    private static Control BuildNumberedItem()
    {
        // The fixed 24-wide first column holds the badge, and the text takes the rest of the
        // width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*"),
            Margin = new Thickness(0, 0, 0, 8)
        };

        // A corner radius of 9, half of the 18 width and height, turns the square border into a
        // circle.
        var badge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        Grid.SetColumn(badge, 0);
        BindResource(badge, Border.BackgroundProperty, "InfoBg");
        grid.Children.Add(badge);

        var number = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = AccentText,
            FontFamily = SegoeUi,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Number and Text are bound by name against each item's data context.
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        badge.Child = number;

        var text = new TextBlock
        {
            FontSize = 11,
            FontFamily = SegoeUi,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        BindResource(text, TextBlock.ForegroundProperty, "PrimaryText");
        grid.Children.Add(text);

        return grid;
    }
}
