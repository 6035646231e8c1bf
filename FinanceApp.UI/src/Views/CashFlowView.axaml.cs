/*
 * Draws a monthly cash-flow Sankey diagram in code on SankeyCanvas: income rows on the left flow
 * into a central total node, which flows out to expense rows on the right, plus a savings band
 * when income exceeds spending or a deficit note when spending exceeds income. RebuildSankey
 * clears the canvas and redraws everything when the view model's FlowRevision changes, when the
 * DataContext changes, when the canvas width changes by more than 2px, or when the app theme
 * toggles. The drawing helpers share _maxRenderBottom, which sets the final canvas height, and
 * PlaceLabel records each tagged group's text in _groupData. Pointer handlers walk from the hit
 * control up to a tagged element, look its group up in _groupData, and show one floating tooltip
 * that BuildTooltip adds as the canvas's last child.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using FinanceApp.UI.ViewModels;
using Avalonia.Input;

namespace FinanceApp.UI.Views
{
    public partial class CashFlowView : UserControl
    {
        /// <summary>
        /// The view model whose PropertyChanged is currently subscribed, kept so the handler can be
        /// detached when the DataContext changes.
        /// </summary>
        private CashFlowViewModel? _vmBound;
        /// <summary>
        /// Width used for horizontal layout; starts at 900 so a drawing made before the first
        /// SizeChanged still has a width.
        /// </summary>
        private double _currentWidth = 900;
        /// <summary>
        /// Lowest y painted so far by nodes, labels and the deficit note; reset on each rebuild and
        /// used to size the canvas at the end.
        /// </summary>
        private double _maxRenderBottom = 0;

        // Hover state — one entry per labelled node/flow group
        private readonly Dictionary<string, GroupInfo> _groupData = new();
        /// <summary>
        /// Tag of the group under the pointer, or null; compared on every move so the tooltip
        /// content is only rewritten when the group changes.
        /// </summary>
        private string? _hoveredGroup;
        /// <summary>
        /// Every hoverable element's Tag starts with this prefix, followed by INC:, EXP: plus the
        /// row name, or SAV.
        /// </summary>
        private const string GroupTagPrefix = "CF:";

        // Floating tooltip Border (created once per canvas rebuild)
        private Border? _tooltipBorder;
        /// <summary>
        /// These tooltip parts are recreated by BuildTooltip on every rebuild, because
        /// Children.Clear discards the previous ones.
        /// </summary>
        private TextBlock? _tooltipName;
        private TextBlock? _tooltipAmount;
        private Ellipse? _tooltipDot;
        public CashFlowView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Width changes drive layout, so the canvas size rather than the control size triggers
            // the redraw.
            SankeyCanvas.SizeChanged += OnCanvasSizeChanged;
            SankeyCanvas.PointerMoved    += OnCanvasPointerMoved;
            SankeyCanvas.PointerExited   += OnCanvasPointerExited;
            // Re-draw when the app theme toggles (ThemeChanged fires App.ApplyTheme).
            App.ThemeChanged += OnThemeChanged;
            // ThemeChanged is a static event, so the handler is removed on detach; otherwise the
            // event would keep this view alive and keep redrawing it.
            DetachedFromVisualTree += (_, _) => App.ThemeChanged -= OnThemeChanged;
        }

        /// <summary>
        /// Detaches from the previous view model before attaching to the new one, so a replaced
        /// view model can no longer trigger rebuilds here.
        /// </summary>
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (_vmBound != null)
                _vmBound.PropertyChanged -= OnVmPropertyChanged;

            _vmBound = DataContext as CashFlowViewModel;
            if (_vmBound != null)
            {
                _vmBound.PropertyChanged += OnVmPropertyChanged;
                // Draws at once for the new model; if the new DataContext is not a
                // CashFlowViewModel, nothing is redrawn.
                RebuildSankey();
            }
        }

        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only FlowRevision triggers a redraw, so other property changes on the model do not
            // rebuild the canvas.
            if (e.PropertyName == nameof(CashFlowViewModel.FlowRevision))
                RebuildSankey();
        }

        private void OnCanvasSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Zero or negative widths are ignored and _currentWidth keeps its last value.
            if (e.NewSize.Width <= 0) return;
            // Only repaint when the available width actually changes.
            // RebuildSankey sets SankeyCanvas.Height at its end; without this guard that
            // SizeChanged would fire again and rebuild forever.
            if (Math.Abs(e.NewSize.Width - _currentWidth) <= 2) return;
            _currentWidth = e.NewSize.Width;
            RebuildSankey();
        }

        // Theme toggled (Dark/Light/Auto): the ribbons/labels snapshot theme colors when built,
        // so just rebuild — every DrawNode/DrawRibbon/PlaceLabel reads the new theme.
        private void OnThemeChanged() => RebuildSankey();

        // ── Colours ────────────────────────────────────────────────────────────

        // Per-theme palette (mirrors the AXAML theme values that used to DynamicResource these
        // spots — Avalonia DynamicResource can't follow the global theme change in code-behind).
        // Read live so a theme toggle + rebuild repaints with the right values.
        private static bool Dark => App.IsDarkModeActive;

        private static Color TotalColor  => Dark ? Color.Parse("#5AB0FF") : Color.Parse("#1C3A5F"); // TextOnHeader
        private static Color LabelColor  => Dark ? Color.Parse("#CBD5E0") : Color.Parse("#4A5568"); // TextSec
        private static Color MutedColor  => Dark ? Color.Parse("#A0AEC0") : Color.Parse("#718096"); // TextMuted
        /// <summary>
        /// Savings keep the same green in both themes; only the text and total colours switch.
        /// </summary>
        private static Color SavingsColor => Color.Parse("#2F8A5A");

        // ── Drawing ───────────────────────────────────────────────────────────

        private void RebuildSankey()
        {
            // SankeyCanvas is checked because the handlers can run before the named control is
            // available.
            if (_vmBound == null || SankeyCanvas == null) return;

            // Hover state and tooltip references are cleared together with the canvas children; a
            // stale _hoveredGroup would stop the next hover from showing the new tooltip.
            _hoveredGroup    = null;
            _groupData.Clear();
            _tooltipBorder   = null;
            _tooltipName     = null;
            _tooltipAmount   = null;
            _tooltipDot      = null;
            _maxRenderBottom = 0;
            SankeyCanvas.Children.Clear();

            // Rows with zero or negative amounts are dropped, so they get no node, ribbon, label
            // or vertical gap.
            var incomeRows  = _vmBound.IncomeRows.Where(r => r.CurrentAmount > 0).ToList();
            var expenseRows = _vmBound.ExpenseRows.Where(r => r.CurrentAmount > 0).ToList();

            if (incomeRows.Count == 0 && expenseRows.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text      = "No transactions this month.",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize  = 12,
                    Foreground = new SolidColorBrush(MutedColor)
                };
                // The empty message is offset 90px left of the centre, and this path returns
                // before BuildTooltip, so there is no tooltip and the canvas height is left as it
                // was.
                Canvas.SetLeft(empty, _currentWidth / 2 - 90);
                Canvas.SetTop(empty, 210);
                SankeyCanvas.Children.Add(empty);
                return;
            }

            // 150px labels + 16px gap on each side
            const double labelWidth = 150;
            const double nodeGap    = 16;

            // Layout never goes below 600px wide. At width 900: income nodes span 150 to 166, the
            // total node spans 442 to 458 (centred on 450), and expense nodes span 734 to 750.
            double canvasWidth      = Math.Max(600, _currentWidth);
            double incomeNodeX      = labelWidth;                    // 150
            double incomeRibbonRight = incomeNodeX + nodeGap;        // 166
            double totalX           = canvasWidth / 2 - nodeGap / 2; // centred
            double totalRibbonRight = totalX + nodeGap;
            double expenseNodeX     = canvasWidth - labelWidth;      // right-aligned
            double expenseRibbonLeft = expenseNodeX - nodeGap;

            decimal totalIncome  = _vmBound.TotalIncomeRaw;
            decimal totalExpense = _vmBound.TotalExpenseRaw;
            // The total node has to fit the larger side, and the fallback of 1 keeps the scale
            // division finite.
            decimal grandTotal   = Math.Max(totalIncome, totalExpense);
            if (grandTotal <= 0) grandTotal = 1;

            const double totalH = 400;
            double nodeGapV     = 3;
            // Pixels per currency unit, after reserving 3px gaps for the longer column. Example:
            // income 5000, 3 income rows and 5 expense rows give 4 gaps, so scale = (400 - 12) /
            // 5000 = 0.0776 and the total node is 388px tall.
            double scale        = (totalH - nodeGapV * Math.Max(0, Math.Max(incomeRows.Count, expenseRows.Count) - 1)) / (double)grandTotal;
            double totalNodeH   = (double)grandTotal * scale;

            // ── TOTAL node ────────────────────────────────────────────────────
            DrawNode(totalX, 20, nodeGap, totalNodeH, TotalColor, null);

            // The header shows only income when income covers spending, and both figures
            // otherwise; its 160px width centred on the node's midpoint keeps it over the total
            // node.
            var hdrLabel = new TextBlock
            {
                Text       = totalIncome >= totalExpense
                               ? $"${totalIncome:N0} in"
                               : $"${totalIncome:N0} in / ${totalExpense:N0} out",
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeight.SemiBold,
                FontSize   = 11,
                Foreground = new SolidColorBrush(TotalColor),
                TextAlignment = TextAlignment.Center,
                Width = 160
            };
            Canvas.SetLeft(hdrLabel, totalX + nodeGap / 2 - 80);
            Canvas.SetTop(hdrLabel, 4);
            SankeyCanvas.Children.Add(hdrLabel);

            // ── INCOME nodes (left) ───────────────────────────────────────────
            double incomeRibbonOffset = 20;
            // Income nodes start at the same top (20) as the total node, and each ribbon's right
            // end stacks on the total node at incomeRibbonOffset.
            double incomeSliceTop     = 20;
            double prevIncomeLabelBottom = 0;

            foreach (var row in incomeRows)
            {
                // Very small amounts still get a 1px slice, so a column of many tiny rows can
                // slightly exceed its scaled total.
                double sliceH = Math.Max(1, (double)row.CurrentAmount * scale);
                Color col     = Color.Parse(row.BarColor);
                string tag    = $"{GroupTagPrefix}INC:{row.Name}";
                // The amount is divided as decimal before the cast, so pct is this row's share of
                // income, for example 1250 / 5000 gives 0.25, printed with one decimal place.
                double pct    = totalIncome == 0 ? 0 : (double)(row.CurrentAmount / totalIncome);

                DrawNode(incomeNodeX, incomeSliceTop, nodeGap, sliceH, col, tag);

                // Ribbon from income node right edge → TOTAL node left edge, same color
                DrawRibbon(
                    incomeRibbonRight, incomeSliceTop,        sliceH,
                    totalX,           incomeRibbonOffset,    sliceH,
                    col, 0.45, tag);
                // Ribbon ends on the total node are packed with no gaps while the slices on the
                // node side carry 3px gaps, so ribbons bend to close the difference.
                incomeRibbonOffset += sliceH;

                string pctLabel = $"{pct:P1} of income";
                PlaceLabel(row.Name, row.CurrentDisp,
                    incomeNodeX - 8, incomeSliceTop + sliceH / 2,
                    alignRight: true, col, tag, pctLabel, ref prevIncomeLabelBottom);
                // The next income slice starts below this one plus the 3px vertical gap.
                incomeSliceTop += sliceH + nodeGapV;
            }

            // ── EXPENSE nodes (right) ─────────────────────────────────────────
            double expRibbonOffset = 20;
            double expSliceTop     = 20;
            double prevExpLabelBottom = 0;

            foreach (var row in expenseRows)
            {
                double sliceH = Math.Max(1, (double)row.CurrentAmount * scale);
                Color col     = Color.Parse(row.BarColor);
                // The tag is built from the row name, so two expense rows with the same name share
                // one hover group.
                string tag    = $"{GroupTagPrefix}EXP:{row.Name}";
                double pct    = totalExpense == 0 ? 0 : (double)(row.CurrentAmount / totalExpense);

                // Expense nodes are drawn from expenseRibbonLeft, so a node's right edge lands on
                // expenseNodeX and its label starts 8px past it.
                DrawNode(expenseRibbonLeft, expSliceTop, nodeGap, sliceH, col, tag);

                // Ribbon from TOTAL node right edge → expense node left edge, same color
                DrawRibbon(
                    totalRibbonRight, expRibbonOffset,  sliceH,
                    expenseRibbonLeft, expSliceTop,     sliceH,
                    col, 0.45, tag);
                // Outgoing ribbons stack down the right side of the total node in row order, so
                // the next one starts where this one ended.
                expRibbonOffset += sliceH;

                string pctLabel = $"{pct:P1} of spending";
                PlaceLabel(row.Name, row.CurrentDisp,
                    expenseNodeX + 8, expSliceTop + sliceH / 2,
                    alignRight: false, col, tag, pctLabel, ref prevExpLabelBottom);
                expSliceTop += sliceH + nodeGapV;
            }

            // ── Savings or deficit ────────────────────────────────────────────
            if (totalIncome > totalExpense)
            {
                // The savings band continues the expense column and the outgoing ribbon stack, so
                // the outgoing side of the total node is filled. With the numbers above and
                // expenses of 4000, savH = 1000 * 0.0776 = 77.6px.
                double savH     = (double)(totalIncome - totalExpense) * scale;
                const string savTag = $"{GroupTagPrefix}SAV";

                DrawNode(expenseRibbonLeft, expSliceTop, nodeGap, savH, SavingsColor, savTag);
                DrawRibbon(
                    totalRibbonRight, expRibbonOffset,  savH,
                    expenseRibbonLeft, expSliceTop,     savH,
                    SavingsColor, 0.35, savTag);
                // Using prevExpLabelBottom keeps the savings label cascading below the last
                // expense label.
                PlaceLabel("Net savings", $"${(totalIncome - totalExpense):N0}",
                    expenseNodeX + 8, expSliceTop + savH / 2,
                    alignRight: false, SavingsColor, savTag, "unspent income", ref prevExpLabelBottom);
            }
            else if (totalExpense > totalIncome)
            {
                var deficitLabel = new TextBlock
                {
                    Text      = $"Deficit: ${(totalExpense - totalIncome):N0}",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize   = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new SolidColorBrush(Color.Parse("#C0392B")),
                    TextAlignment = TextAlignment.Center,
                    Width = 160
                };
                Canvas.SetLeft(deficitLabel, totalX + nodeGap / 2 - 80);
                // When spending is larger, the total node is as tall as the expenses and income
                // ribbons fill only its upper part, so the deficit note sits 4px below the node.
                Canvas.SetTop(deficitLabel, 20 + totalNodeH + 4);
                SankeyCanvas.Children.Add(deficitLabel);
                // The note is about 20px tall, so its bottom is counted in the canvas height. When
                // income equals spending, neither the savings band nor this note is drawn.
                _maxRenderBottom = Math.Max(_maxRenderBottom, 20 + totalNodeH + 20);
            }

            // Floating tooltip — added last so it renders on top of all ribbons/labels
            BuildTooltip();

            // The canvas is at least 440px tall plus a 20px margin below the lowest element, and
            // the height is written only when it differs by more than half a pixel.
            double finalHeight = Math.Max(440, _maxRenderBottom + 20);
            if (Math.Abs(SankeyCanvas.Height - finalHeight) > 0.5)
                SankeyCanvas.Height = finalHeight;
        }

        // Build the floating tooltip Border and add it as the last child (on top of everything).
        private void BuildTooltip()
        {
            // Fonts and colours are read from the current theme here, so a theme toggle reaches
            // the tooltip only through the rebuild.
            _tooltipDot = new Ellipse
            {
                Width    = 8,
                Height   = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Margin   = new Thickness(0, 1, 8, 0)
            };
            _tooltipName = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize   = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Dark ? Color.Parse("#F7FAFC") : Color.Parse("#1A202C")), // TextPri
                VerticalAlignment = VerticalAlignment.Center
            };
            _tooltipAmount = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize   = 12,
                Foreground = new SolidColorBrush(Dark ? Color.Parse("#CBD5E0") : Color.Parse("#4A5568")), // TextSec
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_tooltipDot);
            row.Children.Add(_tooltipName);
            row.Children.Add(_tooltipAmount);

            // The tooltip starts hidden and is shown only by ShowTooltipFor.
            _tooltipBorder = new Border
            {
                Child           = row,
                Background      = new SolidColorBrush(
                    Dark ? Color.FromArgb(240, 45, 58, 79) : Color.FromArgb(245, 255, 255, 255)),
                BorderBrush     = new SolidColorBrush(Dark ? Color.Parse("#4A5568") : Color.Parse("#CBD5E0")),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(10, 6),
                IsVisible       = false,
                IsHitTestVisible = false,   // don't let tooltip steal pointer events
                // Soft, dark shadow is kept in light mode too. In dark mode
                // the shadow's translucent black just blends into the dark card — fine.
                BoxShadow = BoxShadows.Parse("0 2 8 0 #33000000")
            };

            // MUST be last child so it renders above node fills and ribbon paths
            SankeyCanvas.Children.Add(_tooltipBorder);
        }

        // Helper: draw a rectangular node
        private void DrawNode(double x, double y, double w, double h, Color color, string? tag)
        {
            // A null tag (the total node) gets no hand cursor, and FindGroupTag cannot match it,
            // so it never shows a tooltip.
            var rect = new Rectangle
            {
                Width  = w,
                Height = h,
                Fill   = new SolidColorBrush(color),
                Tag    = tag,
                Cursor = tag != null ? new Cursor(StandardCursorType.Hand) : null
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            SankeyCanvas.Children.Add(rect);
            // Node bottoms feed the canvas height along with labels.
            _maxRenderBottom = Math.Max(_maxRenderBottom, y + h);
        }

        // Helper: draw a smooth (horizontal cubic Bezier) tapered ribbon.
        // Inserted at index 0 so nodes and labels always paint on top of ribbons.
        private void DrawRibbon(
            double x1, double y1, double h1,   // top-left of left rectangle
            double x2, double y2, double h2,   // top-left of right rectangle
            Color  baseColor,
            double alpha,
            string tag)
        {
            // Alpha is truncated when cast to byte: 0.45 gives 114 and 0.35 gives 89, so ribbons
            // are translucent over the canvas background.
            Color fillColor = Color.FromArgb((byte)(alpha * 255), baseColor.R, baseColor.G, baseColor.B);

            var pathGeom = new StreamGeometry();
            using (var ctx = pathGeom.Open())
            {
                // Both control points sit at the horizontal midpoint, so each edge leaves and
                // enters its node horizontally and forms an S-curve between y1 and y2.
                double cx = (x1 + x2) / 2;
                ctx.BeginFigure(new Point(x1, y1), isFilled: true);
                ctx.CubicBezierTo(new Point(cx, y1),      new Point(cx, y2),      new Point(x2, y2));
                // The figure runs along the top edge to the right, down the right end, back along
                // the bottom edge, and closes up the left end.
                ctx.LineTo(new Point(x2, y2 + h2));
                ctx.CubicBezierTo(new Point(cx, y2 + h2), new Point(cx, y1 + h1), new Point(x1, y1 + h1));
                ctx.EndFigure(isClosed: true);
            }

            var path = new Avalonia.Controls.Shapes.Path
            {
                Data   = pathGeom,
                Fill   = new SolidColorBrush(fillColor),
                Tag    = tag,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Each new ribbon goes to index 0, so later ribbons sit beneath earlier ones and all
            // ribbons stay beneath nodes, labels and the tooltip.
            SankeyCanvas.Children.Insert(0, path);
        }

        // Helper: auto-place a two-line label, cascading downward to avoid overlap.
        // pctLabel is shown in the hover tooltip alongside the dollar amount.
        private void PlaceLabel(
            string text,
            string amount,
            double xAnchor,  // right-edge anchor for left-aligned nodes; left-edge anchor for right-aligned nodes
            double boxYCenter,
            bool alignRight, Color color, string tag, string pctLabel,
            ref double prevBottom)
        {
            const double labelHalfH = 14; // half of estimated 28px label height

            // The label is centred on its slice unless that would overlap the previous label.
            // Example: the previous bottom is 44 and the centre is 40, so boxY = max(26, 46) = 46.
            // Because prevBottom starts at 0, the first label cannot start above y = 2.
            double boxY = Math.Max(boxYCenter - labelHalfH, prevBottom + 2);
            // The label height is an estimate of 28px, not a measurement, so taller text can still
            // overlap.
            prevBottom  = boxY + labelHalfH * 2;
            _maxRenderBottom = Math.Max(_maxRenderBottom, prevBottom);

            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Width       = nodeWidthForLabel,
                Tag         = tag
            };
            panel.Children.Add(new TextBlock
            {
                Text              = text,
                FontFamily        = new FontFamily("Segoe UI"),
                FontSize          = 11,
                FontWeight        = FontWeight.SemiBold,
                Foreground        = new SolidColorBrush(color),
                TextAlignment     = alignRight ? TextAlignment.Right : TextAlignment.Left,
                TextWrapping      = TextWrapping.NoWrap,
                TextTrimming      = TextTrimming.CharacterEllipsis
            });
            panel.Children.Add(new TextBlock
            {
                Text              = amount,
                FontFamily        = new FontFamily("Segoe UI"),
                FontSize          = 10,
                Foreground        = new SolidColorBrush(LabelColor),
                TextAlignment     = alignRight ? TextAlignment.Right : TextAlignment.Left
            });

            // Later labels with the same tag replace the earlier entry, so the tooltip for a
            // shared tag shows the last row's values.
            _groupData[tag] = new GroupInfo(text, amount, pctLabel, color);

            // Right-aligned labels end at xAnchor; left-aligned labels start at it.
            Canvas.SetLeft(panel, alignRight ? xAnchor - nodeWidthForLabel : xAnchor);
            Canvas.SetTop(panel, boxY);
            SankeyCanvas.Children.Add(panel);
        }

        /// <summary>
        /// Fixed width of every label panel; labels that do not fit are trimmed with an ellipsis on
        /// the name line.
        /// </summary>
        private const double nodeWidthForLabel = 150;

        // ── Hover tooltip ─────────────────────────────────────────────────

        // Walks up the visual tree from the hit element looking for our GroupTag.
        private static string? FindGroupTag(object? source)
        {
            // The walk stops at the first tagged ancestor or at a parent that is not a Control, so
            // hovering either TextBlock in a label resolves to the tag on its panel.
            var current = source as Control;
            while (current != null)
            {
                if (current.Tag is string t && t.StartsWith(GroupTagPrefix))
                    return t;
                current = current.Parent as Control;
            }
            return null;
        }

        private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
        {
            // e.Source is the topmost hit element; the tooltip itself is not hit-testable, so it
            // never hides the element beneath it.
            string? newTag = FindGroupTag(e.Source);

            if (newTag != _hoveredGroup)
            {
                _hoveredGroup = newTag;
                // A tag with no _groupData entry hides the tooltip, just as leaving all groups
                // does.
                if (newTag != null && _groupData.TryGetValue(newTag, out var info))
                    ShowTooltipFor(info);
                else
                    HideTooltip();
            }

            // Reposition while visible so it tracks the cursor smoothly
            if (_hoveredGroup != null && _tooltipBorder?.IsVisible == true)
                PositionTooltip(e.GetPosition(SankeyCanvas));
        }

        private void OnCanvasPointerExited(object? sender, PointerEventArgs e)
        {
            // Clearing the hovered group means re-entering the same group counts as a change and
            // shows the tooltip again.
            _hoveredGroup = null;
            HideTooltip();
        }

        private void ShowTooltipFor(GroupInfo info)
        {
            // The tooltip parts are missing when the empty-month path returned before
            // BuildTooltip.
            if (_tooltipBorder == null || _tooltipName == null ||
                _tooltipAmount == null || _tooltipDot == null) return;

            _tooltipDot.Fill   = new SolidColorBrush(info.Color);
            _tooltipName.Text  = info.Name;
            // The amount line joins the dollar text and the percentage label, for example "$1,250
            // ·  25.0% of income".
            _tooltipAmount.Text = info.Amount + "  ·  " + info.PctLabel;
            _tooltipBorder.IsVisible = true;
        }

        private void HideTooltip()
        {
            if (_tooltipBorder != null)
                _tooltipBorder.IsVisible = false;
        }

        // Position tooltip near cursor, flipping horizontally/vertically if it would overflow.
        private void PositionTooltip(Point cursor)
        {
            if (_tooltipBorder == null) return;

            // Before the tooltip's first layout its Bounds are zero, so 200 by 30 is used as an
            // estimated size.
            double tw = _tooltipBorder.Bounds.Width  > 0 ? _tooltipBorder.Bounds.Width  : 200;
            double th = _tooltipBorder.Bounds.Height > 0 ? _tooltipBorder.Bounds.Height : 30;

            double canvasW = SankeyCanvas.Bounds.Width;
            double canvasH = SankeyCanvas.Bounds.Height;

            double left = cursor.X + 14;
            // The tooltip flips to the other side of the cursor when it would overflow. Example:
            // canvas width 900, cursor x 800 and tooltip width 200 give 814 + 200 > 900, so left =
            // 800 - 14 - 200 = 586.
            if (left + tw > canvasW) left = cursor.X - 14 - tw; // flip left

            double top = cursor.Y + 14;
            if (top + th > canvasH) top = cursor.Y - 14 - th;   // flip up

            // Clamping at 0 keeps a flipped tooltip from leaving the top or left edge, even if it
            // then covers the cursor.
            Canvas.SetLeft(_tooltipBorder, Math.Max(0, left));
            Canvas.SetTop(_tooltipBorder,  Math.Max(0, top));
        }
    }
}
