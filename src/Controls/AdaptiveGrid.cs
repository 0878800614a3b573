/*
 * Lays out visible children left to right in equal-width columns and wraps to a new row when a
 * child's span no longer fits. Colunas picks the column count from the width. Layout runs the same
 * row-packing pass twice: it measures children during MeasureOverride and places them during
 * ArrangeOverride, so both passes must keep identical wrapping rules.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace ObreTro.Controls
{
    // ======================================================== GRADE ADAPTATIVA
    public class AdaptiveGrid : Panel
    {
        public static readonly StyledProperty<double> MinColumnWidthProperty = AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(MinColumnWidth), 260);
        public static readonly StyledProperty<int> MaxColumnsProperty = AvaloniaProperty.Register<AdaptiveGrid, int>(nameof(MaxColumns), 4);
        public static readonly StyledProperty<double> GapProperty = AvaloniaProperty.Register<AdaptiveGrid, double>(nameof(Gap), 16);
        /// <summary>
        /// Span is set on children, and AffectsParentMeasure below re-measures the grid whenever a
        /// child's span changes.
        /// </summary>
        public static readonly AttachedProperty<int> SpanProperty = AvaloniaProperty.RegisterAttached<AdaptiveGrid, Control, int>("Span", 1);
        static AdaptiveGrid()
        {
            AffectsMeasure<AdaptiveGrid>(MinColumnWidthProperty, MaxColumnsProperty, GapProperty);
            AffectsParentMeasure<AdaptiveGrid>(SpanProperty);
        }
        public double MinColumnWidth { get => GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }
        public int MaxColumns { get => GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
        public double Gap { get => GetValue(GapProperty); set => SetValue(GapProperty, value); }
        public static int GetSpan(Control c) => c.GetValue(SpanProperty);
        public static void SetSpan(Control c, int v) => c.SetValue(SpanProperty, v);

        private int Colunas(double largura)
        {
            if (double.IsInfinity(largura) || largura <= 0) return 1;
            // Counts how many minimum-width columns with gaps fit. The extra Gap in the numerator
            // allows for the last column having no trailing gap. Example: 900 wide, 260 minimum
            // and a gap of 16 give floor(916 / 276) = 3 columns, which is then clamped to
            // 1..MaxColumns.
            int cols = (int)Math.Floor((largura + Gap) / (MinColumnWidth + Gap));
            return Math.Max(1, Math.Min(Math.Max(1, MaxColumns), cols));
        }
        protected override Size MeasureOverride(Size disponivel)
        {
            // With unbounded width the grid measures as if MaxColumns minimum-width columns were
            // available; the defaults give 1040, which yields 3 columns once gaps are counted.
            double l = double.IsInfinity(disponivel.Width) ? MinColumnWidth * Math.Max(1, MaxColumns) : disponivel.Width;
            return Layout(l, false);
        }
        protected override Size ArrangeOverride(Size final) { Layout(final.Width, true); return final; }
        private Size Layout(double largura, bool posicionar)
        {
            int cols = Colunas(largura);
            double w = Math.Max(0, (largura - Gap * (cols - 1)) / cols);
            double y = 0, rowH = 0; int ocupadas = 0; bool tem = false;
            foreach (var c in Children)
            {
                if (c == null || !c.IsVisible) continue;
                // A span that is zero, negative or larger than the column count makes the child
                // fill a whole row.
                int span = GetSpan(c); if (span <= 0 || span > cols) span = cols;
                if (ocupadas + span > cols) { y += rowH + Gap; rowH = 0; ocupadas = 0; }
                double larguraItem = w * span + Gap * (span - 1);
                if (!posicionar) c.Measure(new Size(larguraItem, double.PositiveInfinity));
                else c.Arrange(new Rect(ocupadas * (w + Gap), y, larguraItem, c.DesiredSize.Height));
                rowH = Math.Max(rowH, c.DesiredSize.Height);
                ocupadas += span; tem = true;
                if (ocupadas >= cols) { y += rowH + Gap; rowH = 0; ocupadas = 0; }
            }
            // When the last row was closed, y already holds a trailing gap, which is removed; an
            // open last row adds its own height instead.
            double altura = ocupadas == 0 ? Math.Max(0, y - (tem ? Gap : 0)) : y + rowH;
            return new Size(largura, altura);
        }
    }
}
