using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace FinanceApp.UI.Views;

public partial class AIAdvisorView
{
    // The row builders and templates of the other parts, public so AIAdvisorView.axaml reaches
    // them with {x:Static} (the XAML compiler sees public members only).
    public static FuncDataTemplate<object> CategoryRowTemplate        { get; } = new((_, _) => BuildCategoryRow());
    public static FuncDataTemplate<object> CashFlowRowTemplate        { get; } = new((_, _) => BuildCashFlowRow());
    public static FuncDataTemplate<object> CryptoPayoffCardTemplate   { get; } = new((_, _) => BuildCryptoPayoffCard());
    public static FuncDataTemplate<object> RecommendationCardTemplate { get; } = new((_, _) => BuildRecommendationCard());
    public static FuncDataTemplate<object> MessageTemplate            => MessageItemTemplate;
    public static FuncDataTemplate<object> InsightTemplate            => InsightItemTemplate;
    public static FuncTemplate<Panel?>     SuggestionsPanel           => SuggestionsPanelTemplate;
    public static FuncDataTemplate<object> SuggestionTemplate         => SuggestionItemTemplate;
}
