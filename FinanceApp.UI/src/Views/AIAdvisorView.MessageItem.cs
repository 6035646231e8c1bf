/*
 * Builds the visual tree for one chat message in the advisor view, as a data template whose
 * controls get all their content from bindings to the item's data context. Each message is a
 * vertical stack with a "thinking" placeholder bubble, the real message bubble and a time label.
 * IsThinking switches between the two bubbles. HAlign moves the stack and its time label to one
 * side.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored, so every realized item gets a fresh, identical tree and
    /// differs only through its bound data.
    /// </summary>
    private static readonly FuncDataTemplate<object> MessageItemTemplate =
        new((_, _) => BuildMessageItem());

    private static Control BuildMessageItem()
    {
        // HAlign moves the whole message to one side, and MaxWidth 720 makes long text wrap rather
        // than span the view.
        var root = new StackPanel
        {
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("HAlign"),
            MaxWidth = 720,
            Margin = new Thickness(0, 0, 0, 10)
        };

        // Brushes come from dynamic resources, so they follow resource changes at runtime. The
        // 2-pixel bottom-left corner gives a tail on the left side.
        var thinkingBubble = new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(12, 12, 12, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Visual.IsVisibleProperty] = new Binding("IsThinking"),
            Child = new TextBlock
            {
                Text = "●●●",
                FontSize = 16,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
                LetterSpacing = 4
            }
        };
        root.Children.Add(thinkingBubble);

        var messageBubble = new Border
        {
            Classes = { "bubble" }
        };
        // BindClass adds or removes the "user" and "error" classes as the bound booleans change,
        // so class-based styles can vary the bubble.
        messageBubble.BindClass("user", new Binding("IsUser"), null);
        messageBubble.BindClass("error", new Binding("IsError"), null);
        messageBubble.BorderThickness = new Thickness(1);
        messageBubble.Padding = new Thickness(14, 10, 14, 10);
        messageBubble[!Border.CornerRadiusProperty] = new Binding("CornerRadius");
        // The "!" negates IsThinking, so for any value exactly one of the two bubbles is visible.
        messageBubble[!Visual.IsVisibleProperty] = new Binding("!IsThinking");
        messageBubble.Child = new TextBlock
        {
            Classes = { "body" },
            [!TextBlock.TextProperty] = new Binding("Text"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI"),
            LineHeight = 20
        };
        root.Children.Add(messageBubble);

        var timeLabel = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TimeLabel"),
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
            FontFamily = new FontFamily("Segoe UI"),
            Margin = new Thickness(4, 2, 4, 0),
            [!Layoutable.HorizontalAlignmentProperty] = new Binding("HAlign")
        };
        root.Children.Add(timeLabel);

        return root;
    }
}
