namespace FinanceApp.UI.ViewModels;

// A single insight card with an icon, heading, body text and tint color.
public record InsightCard(
	string Icon,
	string Heading,
	string Body,
	string TintColor
);
