/*
 * Display models for a chat view: ChatBubble holds one message and derives its colours, alignment
 * and corner shape from IsUser so a view can bind to them directly, while SuggestedQuestion wraps
 * one prompt text.
 */
using System;

namespace FinanceApp.UI.ViewModels;

public class ChatBubble
{
    public string Text       { get; set; } = "";
    public bool   IsUser     { get; set; }
    public bool   IsThinking { get; set; }
    public DateTime Time     { get; set; }
    /// <summary>
    /// The "h:mm tt" format gives a 12-hour time such as 3:05 PM; the AM/PM text follows the
    /// current culture.
    /// </summary>
    public string TimeLabel  => Time.ToString("h:mm tt");
    public bool IsError { get; set; }
    public string BubbleBackground => IsUser ? "#1C3A5F" : "Transparent";
    public string TextColor        => IsUser ? "White"   : "#1A202C";
    public string BorderColor      => "Transparent";
    public string TimeColor        => IsUser ? "#9DC3E6" : "#A0AEBF";
    public string HAlign           => IsUser ? "Right"   : "Left";
    public string CornerRadius     => IsUser ? "12,12,2,12" : "12,12,12,2";
}

public class SuggestedQuestion
{
    public string Text { get; set; } = "";
}
