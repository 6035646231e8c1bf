/*
 * Builds the whole planner screen as a control tree in code and installs it as the control's
 * content. InitializeComponent stacks three sections inside a vertical scroller: a row of four
 * summary cards, an empty-state prompt and the plan panel. The last two are bound to HasPlan and
 * its negation, so exactly one of them shows at a time. Displayed data comes from bindings by
 * property name against the inherited DataContext, and colours come either from literal brushes or
 * from dynamic resource lookups. The three month cards share one action-item template factory, and
 * their other lists use typed templates for WinItem, ProblemItem and BudgetTarget. The builders
 * keep no state beyond the two static font families, so they connect to the rest of the program
 * only through binding paths and resource keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FinanceApp.Services;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class AIPlannerView : UserControl
{
	/// <summary>
	/// One static instance serves every text block that sets a font family to it, across all
	/// builders and all instances of the view. Text blocks that leave FontFamily unset inherit from
	/// their parents instead.
	/// </summary>
	private static readonly FontFamily UiFont = new FontFamily("Segoe UI");
	/// <summary>
	/// Avalonia reads comma-separated names in a FontFamily as a fallback list, so a glyph is taken
	/// from the first listed family that can supply it. The icon text blocks need this because
	/// their text is a single private-use code point, not readable text.
	/// </summary>
	private static readonly FontFamily IconFont = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets");

	/// <summary>
	/// Builds the tree and assigns it to Content; calling it again would replace the existing tree
	/// and its bindings with a fresh one. Horizontal scrolling is disabled so the scroller passes
	/// its viewport width down to the StackPanel. That width limit is what lets the Wrap text
	/// blocks further down break lines instead of growing sideways. Children order is on-screen
	/// order from top to bottom. The 48-unit bottom margin leaves blank space under the last
	/// section when scrolled to the end.
	/// </summary>
	private void InitializeComponent()
	{
		Content = new ScrollViewer
		{
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Content = new StackPanel
			{
				Spacing = 12,
				Margin = new Thickness(0, 0, 0, 48),
				Children =
				{
					CreateSummaryCards(),
					CreateEmptyState(),
					CreatePlanPanel(),
				}
			}
		};
	}

	/// <summary>
	/// The seven column definitions give four equal star columns (0, 2, 4, 6) separated by fixed
	/// 8-unit gutters (1, 3, 5). For example, at 800 units wide the gutters take 24 and each card
	/// gets (800 − 24) / 4 = 194.
	/// </summary>
	private static Grid CreateSummaryCards()
	{
		// Every card follows one pattern: an outer Border with themed background and border, and a
		// two-row grid inside it. Row 0 is a fixed 3-unit coloured strip and row 1 is a text stack
		// holding a caption, a large value and a footer line.
		return new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*"),
			Children =
			{
				new Border
				{
					// The column index must point at a star column; a gutter index such as 1 would
					// squeeze the card into 8 units. Background and border come from dynamic
					// resources, so they follow resource changes at run time without rebuilding
					// the tree.
					[Grid.ColumnProperty] = 0,
					[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
					[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
					BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(4),
					Child = new Grid
					{
						RowDefinitions = new RowDefinitions("3,*"),
						Children =
						{
							new Border
							{
								// Rounding only the top corners makes the strip follow the card's
								// 4-unit rounded outline. The strip and the amount text below use
								// the same literal colour, so changing one without the other
								// breaks the visual pairing.
								[Grid.RowProperty] = 0,
								Background = new ImmutableSolidColorBrush(0xFFC0392B),
								CornerRadius = new CornerRadius(4, 4, 0, 0),
							},
							new StackPanel
							{
								[Grid.RowProperty] = 1,
								Margin = new Thickness(16, 12, 16, 12),
								Spacing = 3,
								Children =
								{
									new TextBlock
									{
										// The caption is fixed text, while SpentDisplay and
										// DaysLeftLabel are bound. No converter or string format
										// is applied, so the view model must supply both as
										// ready-formatted strings.
										Text = "SPENT THIS MONTH",
										FontSize = 9,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("SpentDisplay"),
										FontSize = 24,
										FontWeight = FontWeight.Bold,
										Foreground = new ImmutableSolidColorBrush(0xFFC0392B),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("DaysLeftLabel"),
										FontSize = 10,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
									}
								}
							}
						}
					}
				},
				new Border
				{
					[Grid.ColumnProperty] = 2,
					[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
					[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
					BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(4),
					Child = new Grid
					{
						RowDefinitions = new RowDefinitions("3,*"),
						Children =
						{
							new Border
							{
								// The income card repeats the spent card's layout, with its strip
								// and its amount again sharing one literal colour.
								[Grid.RowProperty] = 0,
								Background = new ImmutableSolidColorBrush(0xFF1A7A3C),
								CornerRadius = new CornerRadius(4, 4, 0, 0),
							},
							new StackPanel
							{
								[Grid.RowProperty] = 1,
								Margin = new Thickness(16, 12, 16, 12),
								Spacing = 3,
								Children =
								{
									new TextBlock
									{
										// Bound lines below are IncomeDisplay for the large value
										// and MonthLabel for the footer, both shown exactly as
										// supplied.
										Text = "INCOME THIS MONTH",
										FontSize = 9,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("IncomeDisplay"),
										FontSize = 24,
										FontWeight = FontWeight.Bold,
										Foreground = new ImmutableSolidColorBrush(0xFF1A7A3C),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("MonthLabel"),
										FontSize = 10,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
									}
								}
							}
						}
					}
				},
				new Border
				{
					[Grid.ColumnProperty] = 4,
					[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
					[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
					BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(4),
					Child = new Grid
					{
						RowDefinitions = new RowDefinitions("3,*"),
						Children =
						{
							new Border
							{
								// Unlike the first two cards, the strip colour here is fixed but
								// the amount's colour is bound. The view model therefore chooses
								// how NetDisplay is coloured while the strip stays constant.
								[Grid.RowProperty] = 0,
								Background = new ImmutableSolidColorBrush(0xFF1E6EC8),
								CornerRadius = new CornerRadius(4, 4, 0, 0),
							},
							new StackPanel
							{
								[Grid.RowProperty] = 1,
								Margin = new Thickness(16, 12, 16, 12),
								Spacing = 3,
								Children =
								{
									new TextBlock
									{
										// The footer is fixed text, so any change in how
										// NetDisplay is computed should keep it consistent with
										// "income minus spending".
										Text = "NET THIS MONTH",
										FontSize = 9,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("NetDisplay"),
										FontSize = 24,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new Binding("NetColor"),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										Text = "income minus spending",
										FontSize = 10,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
									}
								}
							}
						}
					}
				},
				new Border
				{
					[Grid.ColumnProperty] = 6,
					[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
					[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
					BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(4),
					Child = new Grid
					{
						RowDefinitions = new RowDefinitions("3,*"),
						Children =
						{
							new Border
							{
								// BudgetBarColor feeds three properties: this strip's Background,
								// the headline's Foreground and the progress bar's Foreground. The
								// one bound value must therefore be something all three brush
								// properties accept.
								[Grid.RowProperty] = 0,
								[!Border.BackgroundProperty] = new Binding("BudgetBarColor"),
								CornerRadius = new CornerRadius(4, 4, 0, 0),
							},
							new StackPanel
							{
								[Grid.RowProperty] = 1,
								Margin = new Thickness(16, 12, 16, 12),
								Spacing = 6,
								Children =
								{
									new TextBlock
									{
										// HasBudget switches the card's content. When it is true
										// the headline, progress bar and pace label show; when it
										// is false only "No budget set" shows. The "!" prefix in a
										// binding path is Avalonia's negation, so the two headline
										// texts swap cleanly. The bar's 0–100 range makes
										// BudgetPct a percentage, and RangeBase coerces values
										// into that range; for example, 130 draws a full bar and
										// −5 an empty one.
										Text = "BUDGET PACE",
										FontSize = 9,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("BudgetDisplay"),
										FontSize = 22,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new Binding("BudgetBarColor"),
										FontFamily = UiFont,
										[!Visual.IsVisibleProperty] = new Binding("HasBudget"),
									},
									new TextBlock
									{
										Text = "No budget set",
										FontSize = 16,
										FontWeight = FontWeight.SemiBold,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
										[!Visual.IsVisibleProperty] = new Binding("!HasBudget"),
									},
									new ProgressBar
									{
										[!Visual.IsVisibleProperty] = new Binding("HasBudget"),
										[!RangeBase.ValueProperty] = new Binding("BudgetPct"),
										Minimum = 0,
										Maximum = 100,
										Height = 5,
										CornerRadius = new CornerRadius(3),
										[!TemplatedControl.ForegroundProperty] = new Binding("BudgetBarColor"),
										[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
										BorderThickness = new Thickness(0),
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("PaceLabel"),
										FontSize = 9,
										[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
										FontFamily = UiFont,
										TextWrapping = TextWrapping.Wrap,
										[!Visual.IsVisibleProperty] = new Binding("HasBudget"),
									}
								}
							}
						}
					}
				}
			}
		};
	}

	/// <summary>
	/// Builds the prompt shown before any plan exists. It holds an icon, a title, a three-line
	/// outline of the plan, an error box and the generate button.
	/// </summary>
	private static Border CreateEmptyState()
	{
		// Visibility is the negation of HasPlan, the exact complement of the plan panel's binding.
		// Both are always in the tree, and only this binding decides which one is seen.
		return new Border
		{
			[!Visual.IsVisibleProperty] = new Binding("!HasPlan"),
			[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
			[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			Child = new StackPanel
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				Spacing = 14,
				Margin = new Thickness(40, 52, 40, 52),
				Children =
				{
					new TextBlock
					{
						// The glyph renders through IconFont. Its colour reuses the BorderDefault
						// resource, so it changes along with card borders. The plan panel's banner
						// shows the same code point.
						Text = "\uE99A",
						FontFamily = IconFont,
						FontSize = 40,
						[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BorderDefault"),
						HorizontalAlignment = HorizontalAlignment.Center,
					},
					new TextBlock
					{
						Text = "Your personalised 3-month Finance Plan",
						FontSize = 16,
						FontWeight = FontWeight.SemiBold,
						[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
						FontFamily = UiFont,
						TextAlignment = TextAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Center,
					},
					new StackPanel
					{
						Spacing = 6,
						HorizontalAlignment = HorizontalAlignment.Center,
						Children =
						{
							new TextBlock
							{
								// Each outline line puts two Runs in one TextBlock: a
								// normal-weight label and a SemiBold description. The pair wraps
								// and centres as one paragraph. Below, the error box shows only
								// while HasError is true, and the button's caption, command and
								// enabled state come from GenerateLabel, GeneratePlanCommand and
								// the negation of IsGenerating. As a result the button is disabled
								// for as long as IsGenerating is true.
								TextAlignment = TextAlignment.Center,
								FontSize = 12,
								[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
								FontFamily = UiFont,
								Inlines = new InlineCollection
								{
									new Run { Text = "Month 1:" },
									new Run { Text = " Review what happened · urgent fixes", FontWeight = FontWeight.SemiBold },
								}
							},
							new TextBlock
							{
								TextAlignment = TextAlignment.Center,
								FontSize = 12,
								[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
								FontFamily = UiFont,
								Inlines = new InlineCollection
								{
									new Run { Text = "Month 2:" },
									new Run { Text = " Concrete budget targets + action steps", FontWeight = FontWeight.SemiBold },
								}
							},
							new TextBlock
							{
								TextAlignment = TextAlignment.Center,
								FontSize = 12,
								[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("MutedText"),
								FontFamily = UiFont,
								Inlines = new InlineCollection
								{
									new Run { Text = "Month 3:" },
									new Run { Text = " Milestone goal to keep momentum", FontWeight = FontWeight.SemiBold },
								}
							}
						}
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("ErrorBg"),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
						BorderThickness = new Thickness(1),
						Padding = new Thickness(12, 9, 12, 9),
						CornerRadius = new CornerRadius(4),
						[!Visual.IsVisibleProperty] = new Binding("HasError"),
						Child = new TextBlock
						{
							[!TextBlock.TextProperty] = new Binding("ErrorMessage"),
							FontSize = 11,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorText"),
							FontFamily = UiFont,
							TextWrapping = TextWrapping.Wrap,
						},
					},
					new Button
					{
						[!ContentControl.ContentProperty] = new Binding("GenerateLabel"),
						[!Button.CommandProperty] = new Binding("GeneratePlanCommand"),
						[!InputElement.IsEnabledProperty] = new Binding("!IsGenerating"),
						Background = new ImmutableSolidColorBrush(0xFF1C3A5F),
						Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
						Padding = new Thickness(32, 12, 32, 12),
						FontSize = 14,
						FontWeight = FontWeight.SemiBold,
						FontFamily = UiFont,
						CornerRadius = new CornerRadius(4),
						BorderThickness = new Thickness(0),
						HorizontalAlignment = HorizontalAlignment.Center,
					},
					new TextBlock
					{
						Text = "Reads your last 3 months of real data · powered by your AI key",
						FontSize = 10,
						[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
						FontFamily = UiFont,
						TextAlignment = TextAlignment.Center,
						HorizontalAlignment = HorizontalAlignment.Center,
					}
				}
			}
		};
	}

	/// <summary>
	/// Builds the section shown once a plan exists. It stacks a banner with the overall insight, a
	/// three-column grid of month cards, a footer row with a second generate button, and an error
	/// box.
	/// </summary>
	private static StackPanel CreatePlanPanel()
	{
		// Visibility is bound to HasPlan, the complement of the empty state. Spacing of 12 matches
		// the outer stack, so gaps look the same inside and outside the panel.
		return new StackPanel
		{
			[!Visual.IsVisibleProperty] = new Binding("HasPlan"),
			Spacing = 12,
			Children =
			{
				new Border
				{
					// Three columns, Auto, star, Auto, let the icon and the GeneratedAt text take
					// their natural widths while OverallInsight takes the rest and wraps. For
					// example, with 600 units inside the padding, an icon 28 wide with its margin
					// and a timestamp 90 wide with its margin leave 482 for the insight.
					Background = new ImmutableSolidColorBrush(0xFF1C3A5F),
					CornerRadius = new CornerRadius(4),
					Padding = new Thickness(16, 12, 16, 12),
					Child = new Grid
					{
						ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
						Children =
						{
							new TextBlock
							{
								// The icon's right margin of 12 and the timestamp's left margin of
								// 16 keep the wrapping insight text from touching either side.
								[Grid.ColumnProperty] = 0,
								Text = "\uE99A",
								FontFamily = IconFont,
								FontSize = 16,
								Foreground = new ImmutableSolidColorBrush(0xFF9DC3E6),
								VerticalAlignment = VerticalAlignment.Center,
								Margin = new Thickness(0, 0, 12, 0),
							},
							new TextBlock
							{
								[Grid.ColumnProperty] = 1,
								[!TextBlock.TextProperty] = new Binding("OverallInsight"),
								FontSize = 13,
								FontWeight = FontWeight.SemiBold,
								Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
								FontFamily = UiFont,
								VerticalAlignment = VerticalAlignment.Center,
								TextWrapping = TextWrapping.Wrap,
							},
							new TextBlock
							{
								[Grid.ColumnProperty] = 2,
								[!TextBlock.TextProperty] = new Binding("GeneratedAt"),
								FontSize = 10,
								Foreground = new ImmutableSolidColorBrush(0xFF5580A8),
								FontFamily = UiFont,
								VerticalAlignment = VerticalAlignment.Center,
								Margin = new Thickness(16, 0, 0, 0),
							}
						}
					}
				},
				new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("*,12,*,12,*"),
					Children =
					{
						CreateMonthOneCard(),
						CreateMonthTwoCard(),
						CreateMonthThreeCard(),
					}
				},
				new Grid
				{
					ColumnDefinitions = new ColumnDefinitions("*,Auto"),
					Children =
					{
						new TextBlock
						{
							// Columns star and Auto keep the button at its natural width on the
							// right while the note takes the remaining width. The button binds to
							// the same GenerateLabel, GeneratePlanCommand and IsGenerating as the
							// empty-state button, so both behave alike. The error box after this
							// row repeats the empty state's error display, because that display is
							// hidden once HasPlan is true.
							[Grid.ColumnProperty] = 0,
							Text = "Plans are generated from your real transaction data",
							FontSize = 11,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
							FontFamily = UiFont,
							VerticalAlignment = VerticalAlignment.Center,
						},
						new Button
						{
							[Grid.ColumnProperty] = 1,
							[!ContentControl.ContentProperty] = new Binding("GenerateLabel"),
							[!Button.CommandProperty] = new Binding("GeneratePlanCommand"),
							[!InputElement.IsEnabledProperty] = new Binding("!IsGenerating"),
							[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("InfoBg"),
							[!TemplatedControl.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
							BorderThickness = new Thickness(1),
							[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("InfoText"),
							Padding = new Thickness(16, 7, 16, 7),
							FontSize = 12,
							FontWeight = FontWeight.SemiBold,
							FontFamily = UiFont,
							CornerRadius = new CornerRadius(4),
						}
					}
				},
				new Border
				{
					[!Border.BackgroundProperty] = new DynamicResourceExtension("ErrorBg"),
					[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
					BorderThickness = new Thickness(1),
					Padding = new Thickness(14, 10, 14, 10),
					CornerRadius = new CornerRadius(4),
					[!Visual.IsVisibleProperty] = new Binding("HasError"),
					Child = new TextBlock
					{
						[!TextBlock.TextProperty] = new Binding("ErrorMessage"),
						FontSize = 12,
						[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorText"),
						FontFamily = UiFont,
						TextWrapping = TextWrapping.Wrap,
					}
				}
			}
		};
	}

	/// <summary>
	/// Builds the first month card for column 0 of the plan grid. It stacks a header, a bound
	/// summary, and three titled lists for wins, problems and actions, fed by ThisMonthWins,
	/// ThisMonthProbs and ThisMonthActions.
	/// </summary>
	private static Border CreateMonthOneCard()
	{
		// Column 0 is the first star column of the plan grid. The other two cards take 2 and 4,
		// and the 12-unit gutters sit at 1 and 3.
		return new Border
		{
			[Grid.ColumnProperty] = 0,
			[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
			[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			Child = new StackPanel
			{
				Children =
				{
					new Border
					{
						// This is the only month header whose background is bound
						// (ThisHeaderColor); the other two use literal colours. All three headers
						// share MinHeight 72, which gives them a common minimum height even when
						// their contents are shorter.
						[!Border.BackgroundProperty] = new Binding("ThisHeaderColor"),
						Padding = new Thickness(14, 10, 14, 10),
						CornerRadius = new CornerRadius(4, 4, 0, 0),
						MinHeight = 72,
						Child = new Grid
						{
							ColumnDefinitions = new ColumnDefinitions("*,Auto"),
							Children =
							{
								new StackPanel
								{
									// Columns star and Auto place the label stack on the left and
									// size the status pill to its text on the right. The pill's
									// background, text and text colour come from ThisStatusBg,
									// ThisStatusLabel and ThisStatusColor. A corner radius of 10
									// on a small padding gives it a capsule shape.
									[Grid.ColumnProperty] = 0,
									Spacing = 2,
									Children =
									{
										new TextBlock
										{
											// The fixed caption sits above ThisMonthLabel, which
											// is bound and shown as supplied.
											Text = "MONTH 1 — REVIEW",
											FontSize = 9,
											FontWeight = FontWeight.Bold,
											Foreground = new ImmutableSolidColorBrush(0xFF9DC3E6),
											FontFamily = UiFont,
										},
										new TextBlock
										{
											[!TextBlock.TextProperty] = new Binding("ThisMonthLabel"),
											FontSize = 14,
											FontWeight = FontWeight.Bold,
											Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
											FontFamily = UiFont,
										}
									}
								},
								new Border
								{
									[Grid.ColumnProperty] = 1,
									[!Border.BackgroundProperty] = new Binding("ThisStatusBg"),
									Padding = new Thickness(8, 3, 8, 3),
									CornerRadius = new CornerRadius(10),
									VerticalAlignment = VerticalAlignment.Center,
									Child = new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("ThisStatusLabel"),
										FontSize = 9,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new Binding("ThisStatusColor"),
										FontFamily = UiFont,
									},
								},
							}
						}
					},
					new Border
					{
						Padding = new Thickness(12, 10, 12, 10),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Child = new TextBlock
						{
							[!TextBlock.TextProperty] = new Binding("ThisMonthSummary"),
							FontSize = 12,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
							TextWrapping = TextWrapping.Wrap,
							LineHeight = 19,
						},
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
						Padding = new Thickness(12, 8, 12, 8),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Child = new TextBlock
						{
							Text = "WHAT WENT WELL",
							FontSize = 9,
							FontWeight = FontWeight.Bold,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
						},
					},
					new ItemsControl
					{
						[!ItemsControl.ItemsSourceProperty] = new Binding("ThisMonthWins"),
						Margin = new Thickness(12, 8, 12, 4),
						ItemTemplate = new FuncDataTemplate<WinItem>((_, _) => new Border
						{
							Background = new ImmutableSolidColorBrush(0xFFC4B4DD),
							Padding = new Thickness(12, 10, 12, 10),
							CornerRadius = new CornerRadius(4),
							Margin = new Thickness(0, 0, 0, 6),
							Child = new Grid
							{
								ColumnDefinitions = new ColumnDefinitions("*,Auto"),
								Children =
								{
									new StackPanel
									{
										// The template lambda ignores both of its parameters and
										// builds the same tree for every item. Its bindings
										// resolve against the item because the ItemsControl sets
										// each item as its container's DataContext. Only WinItem
										// items match this typed template.
										[Grid.ColumnProperty] = 0,
										Spacing = 3,
										Children =
										{
											new TextBlock
											{
												// Only Detail wraps; a long Title stays on one line
												// within the star column.
												[!TextBlock.TextProperty] = new Binding("Title"),
												FontSize = 12,
												FontWeight = FontWeight.SemiBold,
												Foreground = new ImmutableSolidColorBrush(0xFF292531),
												FontFamily = UiFont,
											},
											new TextBlock
											{
												[!TextBlock.TextProperty] = new Binding("Detail"),
												FontSize = 10,
												Foreground = new ImmutableSolidColorBrush(0xFF6C7870),
												FontFamily = UiFont,
												TextWrapping = TextWrapping.Wrap,
											},
										}
									}
								}
							}
						})
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("ErrorBg"),
						Padding = new Thickness(12, 8, 12, 8),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 1, 0, 1),
						Child = new TextBlock
						{
							Text = "NEEDS ATTENTION",
							FontSize = 9,
							FontWeight = FontWeight.Bold,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorText"),
							FontFamily = UiFont,
						},
					},
					new ItemsControl
					{
						[!ItemsControl.ItemsSourceProperty] = new Binding("ThisMonthProbs"),
						Margin = new Thickness(12, 8, 12, 4),
						ItemTemplate = new FuncDataTemplate<ProblemItem>((_, _) => new Border
						{
							[!Border.BackgroundProperty] = new Binding("BgColor"),
							BorderBrush = new ImmutableSolidColorBrush(0xFFFFF9CD),
							Padding = new Thickness(12, 10, 12, 10),
							CornerRadius = new CornerRadius(4),
							Margin = new Thickness(0, 0, 0, 6),
							Child = new StackPanel
							{
								Spacing = 4,
								Children =
								{
									new TextBlock
									{
										// Each ProblemItem supplies its own background (BgColor)
										// and title colour (TitleColor), so the view model sets
										// how each problem looks item by item.
										[!TextBlock.TextProperty] = new Binding("Title"),
										FontSize = 12,
										FontWeight = FontWeight.Bold,
										[!TextBlock.ForegroundProperty] = new Binding("TitleColor"),
										FontFamily = UiFont,
									},
									new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("Detail"),
										FontSize = 10,
										Foreground = new ImmutableSolidColorBrush(0xFF6C7870),
										FontFamily = UiFont,
										TextWrapping = TextWrapping.Wrap,
									},
								}
							}
						})
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
						Padding = new Thickness(12, 8, 12, 8),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 1, 0, 1),
						Child = new TextBlock
						{
							Text = "DO THIS NOW",
							FontSize = 9,
							FontWeight = FontWeight.Bold,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
						},
					},
					new ItemsControl
					{
						[!ItemsControl.ItemsSourceProperty] = new Binding("ThisMonthActions"),
						Margin = new Thickness(12, 8, 12, 12),
						ItemTemplate = CreateActionItemTemplate(),
					},
				}
			}
		};
	}

	/// <summary>
	/// Builds the second month card for column 2. It holds a header with NextMonthLabel and a
	/// NextTheme pill, the NextGoal text, a list of budget targets and a list of action steps.
	/// </summary>
	private static Border CreateMonthTwoCard()
	{
		// Column 2 is the middle star column of the plan grid.
		return new Border
		{
			[Grid.ColumnProperty] = 2,
			[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
			[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			Child = new StackPanel
			{
				Children =
				{
					new Border
					{
						// The header background is a literal colour rather than a binding. The
						// theme pill's text reuses that same literal, so the pill reads as part of
						// the header.
						Background = new ImmutableSolidColorBrush(0xFF1E6EC8),
						Padding = new Thickness(14, 10, 14, 10),
						CornerRadius = new CornerRadius(4, 4, 0, 0),
						MinHeight = 72,
						Child = new StackPanel
						{
							Spacing = 2,
							Children =
							{
								new TextBlock
								{
									// The fixed caption sits above the bound NextMonthLabel. The
									// pill below is left-aligned so it hugs its text instead of
									// stretching across the StackPanel's full width.
									Text = "MONTH 2 — PLAN",
									FontSize = 9,
									FontWeight = FontWeight.Bold,
									Foreground = new ImmutableSolidColorBrush(0xFF9DC3E6),
									FontFamily = UiFont,
								},
								new TextBlock
								{
									[!TextBlock.TextProperty] = new Binding("NextMonthLabel"),
									FontSize = 14,
									FontWeight = FontWeight.Bold,
									Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
									FontFamily = UiFont,
								},
								new Border
								{
									Background = new ImmutableSolidColorBrush(0xFFEBF3FF),
									Padding = new Thickness(6, 2, 6, 2),
									CornerRadius = new CornerRadius(4),
									HorizontalAlignment = HorizontalAlignment.Left,
									Child = new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("NextTheme"),
										FontSize = 10,
										FontWeight = FontWeight.Bold,
										Foreground = new ImmutableSolidColorBrush(0xFF1E6EC8),
										FontFamily = UiFont,
									},
								},
							}
						}
					},
					new Border
					{
						Padding = new Thickness(12, 10, 12, 10),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Child = new TextBlock
						{
							[!TextBlock.TextProperty] = new Binding("NextGoal"),
							FontSize = 12,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
							TextWrapping = TextWrapping.Wrap,
							LineHeight = 19,
							FontWeight = FontWeight.SemiBold,
						},
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
						Padding = new Thickness(12, 8, 12, 8),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Child = new TextBlock
						{
							Text = "BUDGET TARGETS",
							FontSize = 9,
							FontWeight = FontWeight.Bold,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
						},
					},
					new ItemsControl
					{
						[!ItemsControl.ItemsSourceProperty] = new Binding("NextTargets"),
						Margin = new Thickness(12, 8, 12, 4),
						ItemTemplate = new FuncDataTemplate<BudgetTarget>((_, _) => new Border
						{
							[!Border.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
							Padding = new Thickness(12, 8, 12, 8),
							CornerRadius = new CornerRadius(4),
							Margin = new Thickness(0, 0, 0, 6),
							Child = new Grid
							{
								ColumnDefinitions = new ColumnDefinitions("*,Auto"),
								Children =
								{
									new StackPanel
									{
										// Category and Why resolve against each
										// BudgetTarget item. The right-hand column shows
										// Target, coloured by the item's own "BrushColor".
										[Grid.ColumnProperty] = 0,
										Spacing = 2,
										Children =
										{
											new TextBlock
											{
												// The "per month" caption is fixed text, so
												// Target is expected to hold a monthly amount.
												[!TextBlock.TextProperty] = new Binding("Category"),
												FontSize = 9,
												FontWeight = FontWeight.Bold,
												[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
												FontFamily = UiFont,
											},
											new TextBlock
											{
												[!TextBlock.TextProperty] = new Binding("Why"),
												FontSize = 10,
												Foreground = new ImmutableSolidColorBrush(0xFF6C7870),
												FontFamily = UiFont,
											},
										}
									},
									new StackPanel
									{
										[Grid.ColumnProperty] = 1,
										HorizontalAlignment = HorizontalAlignment.Right,
										VerticalAlignment = VerticalAlignment.Center,
										Spacing = 2,
										Children =
										{
											new TextBlock
											{
												// Target is coloured per item by BrushColor, so
												// each target can carry its own colour.
												[!TextBlock.TextProperty] = new Binding("Target"),
												FontSize = 14,
												FontWeight = FontWeight.Bold,
												[!TextBlock.ForegroundProperty] = new Binding("BrushColor"),
												FontFamily = UiFont,
											},
											new TextBlock
											{
												Text = "per month",
												FontSize = 10,
												[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LabelText"),
												FontFamily = UiFont,
											},
										}
									},
								}
							}
						})
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
						Padding = new Thickness(12, 8, 12, 8),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 1, 0, 1),
						Child = new TextBlock
						{
							Text = "ACTION STEPS",
							FontSize = 9,
							FontWeight = FontWeight.Bold,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
						},
					},
					new ItemsControl
					{
						[!ItemsControl.ItemsSourceProperty] = new Binding("NextActions"),
						Margin = new Thickness(12, 8, 12, 12),
						ItemTemplate = CreateActionItemTemplate(),
					},
				}
			}
		};
	}

	/// <summary>
	/// Builds the third month card for column 4, the last star column. It holds a header with
	/// Month3Label and a Month3Theme pill, the Month3Goal text, a milestone block and a list of
	/// action steps.
	/// </summary>
	private static Border CreateMonthThreeCard()
	{
		// The outer border repeats the other month cards' themed background, border and rounding
		// so the three columns look alike.
		return new Border
		{
			[Grid.ColumnProperty] = 4,
			[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
			[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(4),
			Child = new StackPanel
			{
				Children =
				{
					new Border
					{
						// As in month 2, the header background and the theme pill's text share one
						// literal colour.
						Background = new ImmutableSolidColorBrush(0xFF1A7A3C),
						Padding = new Thickness(14, 10, 14, 10),
						CornerRadius = new CornerRadius(4, 4, 0, 0),
						MinHeight = 72,
						Child = new StackPanel
						{
							Spacing = 2,
							Children =
							{
								new TextBlock
								{
									// The fixed caption sits above Month3Label, and the pill below
									// is left-aligned so it sizes to Month3Theme.
									Text = "MONTH 3 — GOAL",
									FontSize = 9,
									FontWeight = FontWeight.Bold,
									Foreground = new ImmutableSolidColorBrush(0xFF9FE1CB),
									FontFamily = UiFont,
								},
								new TextBlock
								{
									[!TextBlock.TextProperty] = new Binding("Month3Label"),
									FontSize = 14,
									FontWeight = FontWeight.Bold,
									Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
									FontFamily = UiFont,
								},
								new Border
								{
									Background = new ImmutableSolidColorBrush(0xFFF0FFF4),
									Padding = new Thickness(6, 2, 6, 2),
									CornerRadius = new CornerRadius(4),
									HorizontalAlignment = HorizontalAlignment.Left,
									Child = new TextBlock
									{
										[!TextBlock.TextProperty] = new Binding("Month3Theme"),
										FontSize = 10,
										FontWeight = FontWeight.Bold,
										Foreground = new ImmutableSolidColorBrush(0xFF1A7A3C),
										FontFamily = UiFont,
									},
								},
							}
						}
					},
					new Border
					{
						Padding = new Thickness(12, 10, 12, 10),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Child = new TextBlock
						{
							[!TextBlock.TextProperty] = new Binding("Month3Goal"),
							FontSize = 12,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
							TextWrapping = TextWrapping.Wrap,
							LineHeight = 19,
							FontWeight = FontWeight.SemiBold,
						},
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("SuccessBg"),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Padding = new Thickness(12, 10, 12, 10),
						Child = new StackPanel
						{
							Spacing = 4,
							Children =
							{
								new TextBlock
								{
									// The milestone block takes both its background and its text
									// colours from the SuccessBg and SuccessText resources, so it
									// follows theme changes. Month3Milestone wraps within the card
									// width.
									Text = "MILESTONE TO HIT",
									FontSize = 9,
									FontWeight = FontWeight.Bold,
									[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessText"),
									FontFamily = UiFont,
								},
								new TextBlock
								{
									[!TextBlock.TextProperty] = new Binding("Month3Milestone"),
									FontSize = 12,
									[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessText"),
									FontFamily = UiFont,
									TextWrapping = TextWrapping.Wrap,
									FontWeight = FontWeight.SemiBold,
								},
							}
						}
					},
					new Border
					{
						[!Border.BackgroundProperty] = new DynamicResourceExtension("TableHeaderBg"),
						Padding = new Thickness(12, 8, 12, 8),
						[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderLight"),
						BorderThickness = new Thickness(0, 0, 0, 1),
						Child = new TextBlock
						{
							Text = "ACTION STEPS",
							FontSize = 9,
							FontWeight = FontWeight.Bold,
							[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("PrimaryText"),
							FontFamily = UiFont,
						},
					},
					new ItemsControl
					{
						[!ItemsControl.ItemsSourceProperty] = new Binding("Month3Actions"),
						Margin = new Thickness(12, 8, 12, 12),
						ItemTemplate = CreateActionItemTemplate(),
					},
				}
			}
		};
	}

	/// <summary>
	/// Each call returns a new template instance. It is called three times, once for each month's
	/// action list, so no template object is shared between ItemsControls.
	/// </summary>
	private static IDataTemplate CreateActionItemTemplate()
	{
		// The template is typed to ActionItem and, like the problem template, reads per-item
		// BgColor and TitleColor. Its 8-unit bottom margin spaces action rows slightly wider than
		// the 6 used for wins and problems.
		return new FuncDataTemplate<ActionItem>((_, _) => new Border
		{
			[!Border.BackgroundProperty] = new Binding("BgColor"),
			BorderBrush = new ImmutableSolidColorBrush(0xFFF0FFF4),
			Padding = new Thickness(12, 10, 12, 10),
			CornerRadius = new CornerRadius(4),
			Margin = new Thickness(0, 0, 0, 8),
			Child = new StackPanel
			{
				Spacing = 4,
				Children =
				{
					new TextBlock
					{
						// Title is bold and coloured by the item's own TitleColor. Detail below
						// uses a fixed grey and wraps.
						[!TextBlock.TextProperty] = new Binding("Title"),
						FontSize = 12,
						FontWeight = FontWeight.Bold,
						[!TextBlock.ForegroundProperty] = new Binding("TitleColor"),
						FontFamily = UiFont,
					},
					new TextBlock
					{
						[!TextBlock.TextProperty] = new Binding("Detail"),
						FontSize = 10,
						Foreground = new ImmutableSolidColorBrush(0xFF6C7870),
						FontFamily = UiFont,
						TextWrapping = TextWrapping.Wrap,
					},
				}
			}
		});
	}
}
