/*
 * Draws a Sankey-style chart of one month's income on a fixed 820×440 canvas, redrawn whenever the
 * view model reports a new SankeyData. DrawSankey first gives every inflow source, category and
 * sub-category a top y in its column, keyed by name with sentinel keys for null names. It then
 * draws each link as a filled ribbon, moving per-node cursors down so ribbons stack. Nodes and
 * labels are added last. VisualExtensions supplies chaining helpers so each control can be
 * positioned inside its Children.Add call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using FinanceApp.UI.ViewModels;

namespace FinanceApp.UI.Views;

public partial class CashFlowView : UserControl
{
    /// <summary>
    /// Draws nothing at construction; the chart only appears once the view model raises a change
    /// for SankeyData.
    /// </summary>
    public CashFlowView()
    {
        AvaloniaXamlLoader.Load(this);
        // Subscribes each time the DataContext changes, and only when the new context is a
        // CashFlowViewModel; other contexts are ignored.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is CashFlowViewModel vm)
                vm.PropertyChanged += (_, e) =>
                {
                    // Redraws from the property's current value, which may be null; DrawSankey
                    // returns early in that case.
                    if (e.PropertyName == nameof(vm.SankeyData))
                        DrawSankey(vm.SankeyData);
                };
        };
    }

    /// <summary>
    /// Rebuilds the whole chart from scratch on each call. It returns without drawing if the data
    /// is null or no Canvas named "SankeyCanvas" exists in the loaded XAML.
    /// </summary>
    private void DrawSankey(SankeyData? d)
    {
        if (d is null) return;
        var canvas = this.FindControl<Canvas>("SankeyCanvas");
        if (canvas is null) return;

        // Clearing first keeps ribbons and nodes from earlier months from piling up under the new
        // drawing.
        canvas.Children.Clear();

        const double W  = 820, H = 440;
        canvas.Width  = W;
        canvas.Height = H;

        // Also guards the division by InflowTotal in scaleFactor below, so a zero total never
        // reaches it.
        if (d.Links.Count == 0 || d.InflowTotal == 0)
        {
            canvas.Children.Add(new TextBlock
            {
                Text     = "No income data for this month",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9D, 0xB8, 0xD2)),
                FontFamily = new FontFamily("Segoe UI"),
            }.WithPosition(W / 2 - 100, H / 2 - 8));
            return;
        }

        const double nodeW  = 20;
        const double gapW   = 8;
        const double padX   = 20;
        // With W = 820 the columns sit at x = 20 (sources), 369 (categories) and 780 (destX).
        // destX only bounds the category label width; no nodes are drawn there. availH is 440 − 20
        // − 20 = 400.
        const double inX    = padX;                          // inflow source column
        const double catX   = W * 0.45;                      // category column
        const double destX  = W - padX - nodeW;             // destination column
        const double topPad = 20;
        const double botPad = 20;
        const double availH = H - topPad - botPad;

        // Compute pixel heights per item, proportional to amount
        double totalAmt = d.InflowTotal;
        // Pixels per unit of money after reserving an 8px gap between sources. For example, 3
        // sources totalling 5000 give (400 − 16) / 5000 = 0.0768, so a 2500 source is 192px tall.
        double scaleFactor = (availH - (d.InflowSources.Count - 1) * gapW) / totalAmt;

        // Colours
        var colNet      = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E));  // green — money in
        // Translucent fill, so overlapping ribbons stay visible beneath one another.
        var colLink     = new SolidColorBrush(Color.FromArgb(0x55, 0x9D, 0xB8, 0xD2));
        var colText     = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        var colMuted    = new SolidColorBrush(Color.FromRgb(0x9D, 0xB8, 0xD2));
        var colNode     = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        var colSubNode  = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

        // ── Inflow source nodes ───────────────────────────────────────────────
        double curY = topPad;
        // Sources stack top to bottom in list order. Each takes at least 4px plus the gap, so many
        // tiny sources can run past the bottom padding. A repeated name overwrites the earlier
        // entry here, and the ToDictionary call below throws on it.
        var sourceY = new Dictionary<string, double>();
        for (int i = 0; i < d.InflowSources.Count; i++)
        {
            var src = d.InflowSources[i];
            double h = Math.Max(4, src.Amount * scaleFactor);
            sourceY[src.Name] = curY;
            curY += h + gapW;
        }

        // ── Category nodes (category column) ─────────────────────────────────
        double catH = availH / Math.Max(1, d.CategoryTotals.Count);
        // Categories get equal-height slots (availH / count) regardless of amount; i = 2 of 4
        // starts at 20 + 2 × 100 = 220. A null category uses the key "__unc__".
        var catY = new Dictionary<string, double>();
        for (int i = 0; i < d.CategoryTotals.Count; i++)
        {
            var cat = d.CategoryTotals[i];
            catY[cat.Category ?? "__unc__"] = topPad + i * catH;
        }

        // ── Sub-category nodes (optional middle column) ───────────────────────
        bool hasSubCats = d.SubCatTotals.Count > 0;
        // Sub-categories form a middle column at x = 205, with equal slots like categories and
        // "__none__" as the key for a null name.
        double subX    = W * 0.25;
        var subCatY    = new Dictionary<string, double>();
        if (hasSubCats)
        {
            double subH = availH / Math.Max(1, d.SubCatTotals.Count);
            for (int i = 0; i < d.SubCatTotals.Count; i++)
            {
                var sc = d.SubCatTotals[i];
                subCatY[sc.SubCategory ?? "__none__"] = topPad + i * subH;
            }
        }

        // ── Draw links ────────────────────────────────────────────────────────
        // Track how far through each source node we've sent links
        var sourceUsed  = d.InflowSources.Select(s => s.Name).ToDictionary(n => n, n => sourceY[n]);

        // sub-category cursor inside each category
        var subCursor = new Dictionary<string, double>();
        // Each cursor starts at its node's top y and moves down by each ribbon's height as ribbons
        // are attached, so consecutive ribbons to one node stack without overlapping.
        foreach (var kv in catY) subCursor[kv.Key] = kv.Value;

        // track starting y for each category input (for second segment)
        var catUsed = new Dictionary<string, double>();
        foreach (var kv in catY) catUsed[kv.Key] = kv.Value;
        var subUsed = new Dictionary<string, double>();
        // subUsed starts out holding category keys. A sub-category key missing from it falls back
        // to the sub-category slot, or else to the category cursor.
        foreach (var kv in subCursor) subUsed[kv.Key] = kv.Value;

        // Links are drawn in list order, so that order sets the vertical stacking within each
        // node.
        foreach (var link in d.Links)
        {
            // Amounts below 2px still get a 2px ribbon, so many small links can push cursors past
            // a node's drawn height.
            double linkH = Math.Max(2, link.Amount * scaleFactor);

            string catKey  = link.HasSubCat ? (link.Category ?? "__unc__") : (link.Category ?? "__unc__");

            // Links whose source or category has no node are skipped without advancing any cursor.
            if (!sourceUsed.ContainsKey(link.Source)) continue;

            double srcCursor  = sourceUsed[link.Source];

            if (!catUsed.ContainsKey(catKey)) continue;

            // A link carrying a sub-category is split into two ribbons (source → sub-category →
            // category). Otherwise it goes straight to its category.
            if (hasSubCats && link.HasSubCat)
            {
                var subKey  = link.SubCategory!;
                double subT = catUsed.GetValueOrDefault(catKey, catY[catKey]);
                double subS = subUsed.GetValueOrDefault(subKey,
                                  hasSubCats && subCatY.ContainsKey(subKey) ? subCatY[subKey] : subT);
                double catT = catUsed.GetValueOrDefault(catKey, catY[catKey]);

                // Segment 1: source → sub-category
                var p1 = new PathFigure { StartPoint = new Point(inX + nodeW, srcCursor) };
                // Each ribbon is a closed band. A cubic curve runs from the source's right edge to
                // the target's top, a straight edge goes down by linkH, and a mirrored curve
                // returns to the source. Control points at 60% and 40% of the span keep both ends
                // horizontal, giving the S shape.
                p1.Segments!.Add(new BezierSegment
                {
                    Point1 = new Point(inX + nodeW + (subX - inX) * 0.6, srcCursor),
                    Point2 = new Point(inX + nodeW + (subX - inX) * 0.4, subS),
                    Point3 = new Point(subX, subS)
                });
                p1.Segments.Add(new LineSegment { Point = new Point(subX, subS + linkH) });
                p1.Segments.Add(new BezierSegment
                {
                    Point1 = new Point(inX + nodeW + (subX - inX) * 0.4, subS + linkH),
                    Point2 = new Point(inX + nodeW + (subX - inX) * 0.6, srcCursor + linkH),
                    Point3 = new Point(inX + nodeW, srcCursor + linkH)
                });
                p1.IsClosed = true;

                // Segment 2: sub-category → category
                var p2 = new PathFigure { StartPoint = new Point(subX + nodeW, subS) };
                // The second leg starts at the sub-category's right edge (subX + nodeW) and ends
                // at the category's left edge, using the same height linkH.
                p2.Segments!.Add(new BezierSegment
                {
                    Point1 = new Point(subX + nodeW + (catX - subX) * 0.6, subS),
                    Point2 = new Point(subX + nodeW + (catX - subX) * 0.4, catT),
                    Point3 = new Point(catX, catT)
                });
                p2.Segments.Add(new LineSegment { Point = new Point(catX, catT + linkH) });
                p2.Segments.Add(new BezierSegment
                {
                    Point1 = new Point(subX + nodeW + (catX - subX) * 0.4, catT + linkH),
                    Point2 = new Point(subX + nodeW + (catX - subX) * 0.6, subS + linkH),
                    Point3 = new Point(subX + nodeW, subS + linkH)
                });
                p2.IsClosed = true;

                // Advance cursors
                sourceUsed[link.Source] = srcCursor + linkH;
                // All three cursors advance by the same linkH, so the next ribbon at each node
                // starts just below this one.
                subUsed[subKey]         = subS + linkH;
                catUsed[catKey]         = catT + linkH;

                // Ribbons are added before any node rectangle, so the nodes added afterwards
                // render on top of the ribbon ends.
                canvas.Children.Add(new Path { Data = new PathGeometry { Figures = { p1 } }, Fill = colLink });
                canvas.Children.Add(new Path { Data = new PathGeometry { Figures = { p2 } }, Fill = colLink });
            }
            else
            {
                // Single segment: source → category (direct)
                double catT = catUsed.GetValueOrDefault(catKey, catY[catKey]);

                var p = new PathFigure { StartPoint = new Point(inX + nodeW, srcCursor) };
                p.Segments!.Add(new BezierSegment
                {
                    Point1 = new Point(inX + nodeW + (catX - inX) * 0.6, srcCursor),
                    Point2 = new Point(inX + nodeW + (catX - inX) * 0.4, catT),
                    Point3 = new Point(catX, catT)
                });
                p.Segments.Add(new LineSegment { Point = new Point(catX, catT + linkH) });
                p.Segments.Add(new BezierSegment
                {
                    Point1 = new Point(inX + nodeW + (catX - inX) * 0.4, catT + linkH),
                    Point2 = new Point(inX + nodeW + (catX - inX) * 0.6, srcCursor + linkH),
                    Point3 = new Point(inX + nodeW, srcCursor + linkH)
                });
                p.IsClosed = true;

                // The direct path advances only the source and category cursors; no sub-category
                // cursor is involved.
                sourceUsed[link.Source] = srcCursor + linkH;
                catUsed[catKey]         = catT + linkH;

                canvas.Children.Add(new Path { Data = new PathGeometry { Figures = { p } }, Fill = colLink });
            }
        }

        // ── Draw source nodes (left) ──────────────────────────────────────────
        foreach (var src in d.InflowSources)
        {
            // Drawn nodes use a 14px minimum, while the layout above reserved only 4px, so a very
            // small source can overlap the one below it.
            double h = Math.Max(14, src.Amount * scaleFactor);
            double sy = sourceY[src.Name];

            canvas.Children.Add(new Rectangle
            {
                Width = nodeW, Height = h,
                Fill  = colNet, RadiusX = 3, RadiusY = 3,
            }.WithPosition(inX, sy));

            // Amounts of 1000 or more are shown in thousands with one decimal (12000 becomes
            // "12.0k"). The label is right-aligned by hand, about 6px per character: 20 − 4 − 5 ×
            // 6 = −14.
            canvas.Children.Add(new TextBlock
            {
                Text = src.Amount >= 1000 ? $"{src.Amount/1000:N1}k" : $"{src.Amount:N0}",
                FontSize = 10, Foreground = colNet,
                FontFamily = new FontFamily("Segoe UI"),
            }.WithPosition(inX - 4 - (src.Amount >= 1000 ? $"{src.Amount/1000:N1}k" : $"{src.Amount:N0}").Length * 6.0, sy + h / 2 - 6));

            // The name is placed at x = −104 with a 153px maximum width (205 − 20 − 20 − 12) and
            // right-aligned text; longer names are cut with an ellipsis.
            canvas.Children.Add(new TextBlock
            {
                Text = src.Name, FontSize = 10,
                Foreground = colMuted, FontFamily = new FontFamily("Segoe UI"),
                MaxWidth = subX - inX - nodeW - 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }.WithPosition(inX - 4 - 120, sy + h / 2 - 10).WithAligned());
        }

        // ── Draw sub-category nodes (optional middle column) ─────────────────
        if (hasSubCats)
        {
            // Sub-category heights use their own scale with a 3px gap per node, but node positions
            // still come from the equal slots in subCatY.
            double scaleSub = (availH - (d.SubCatTotals.Count - 1) * 3.0) / d.InflowTotal;
            foreach (var sc in d.SubCatTotals)
            {
                double sh = Math.Max(4, sc.Amount * scaleSub);
                // Falls back to the top padding if the name has no slot, which can only happen if
                // keys collided.
                double sy = subCatY.TryGetValue(sc.SubCategory ?? "__none__", out var y) ? y : topPad;
                var isUnc = sc.SubCategory is null;
                canvas.Children.Add(new Rectangle
                {
                    Width = nodeW, Height = sh,
                    Fill  = isUnc ? colMuted : colSubNode, RadiusX = 3, RadiusY = 3,
                }.WithPosition(subX, sy));
                canvas.Children.Add(new TextBlock
                {
                    Text     = sc.SubCategory ?? "(no sub-cat)",
                    FontSize = 9,
                    Foreground = colMuted,
                    FontFamily = new FontFamily("Segoe UI"),
                    MaxWidth = catX - subX - nodeW - 8,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }.WithPosition(subX + nodeW + 4, sy + sh / 2 - 6));
            }
        }

        // ── Draw category nodes (category column) ────────────────────────────
        for (int i = 0; i < d.CategoryTotals.Count; i++)
        {
            var cat = d.CategoryTotals[i];
            double h = Math.Max(4, cat.Amount * scaleFactor);
            bool isUnc = cat.Category is null;

            // Category heights are proportional to amount, but their tops are the fixed equal
            // slots, so a large category can extend into the next slot.
            canvas.Children.Add(new Rectangle
            {
                Width = nodeW, Height = h,
                Fill  = isUnc ? colMuted : colNode,
                RadiusX = 3, RadiusY = 3,
            }.WithPosition(catX, catY.TryGetValue(cat.Category ?? "__unc__", out var cy) ? cy : topPad));

            // Label width is 780 − 369 − 20 − 8 = 383px, vertically centred on the node by
            // offsetting 8px, about half a 12pt line.
            canvas.Children.Add(new TextBlock
            {
                Text     = cat.Category ?? "(uncategorised)",
                FontSize = 12,
                Foreground = isUnc ? colMuted : colText,
                FontFamily = new FontFamily("Segoe UI"),
                MaxWidth = destX - catX - nodeW - 8,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }.WithPosition(catX + nodeW + 4, catY.TryGetValue(cat.Category ?? "__unc__", out var cy2) ? cy2 + h / 2 - 8 : topPad + h / 2 - 8));
        }
    }
}

internal static class VisualExtensions
{
    /// <summary>
    /// Sets the Canvas attached Left/Top properties and returns the same control, so it can be
    /// created, placed and added in one expression.
    /// </summary>
    public static T WithPosition<T>(this T visual, double x, double y) where T : Control
    {
        Canvas.SetLeft(visual, x);
        Canvas.SetTop(visual, y);
        return visual;
    }

    /// <summary>
    /// Only TextBlocks are changed; any other control passes through untouched. The right alignment
    /// applies within the block's width, so it lines up text whose MaxWidth is set.
    /// </summary>
    public static T WithAligned<T>(this T visual) where T : Control
    {
        // Set TextAlignment for TextBlock
        if (visual is TextBlock tb) tb.TextAlignment = TextAlignment.Right;
        return visual;
    }
}
