/*
 * Draws two custom charts. GraficoBarras renders one vertical bar per labelled value, scaled
 * against the largest value. GraficoRosca renders a ring whose filled arc shows valor as a
 * fraction of total, with the percentage in the centre. Both draw entirely in Render and redraw
 * only when their data setter calls InvalidateVisual.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
namespace ObreTro.Controls
{
    // ============================================================== BARRAS
    public class GraficoBarras : Control
    {
        private List<(string rotulo, int valor)> _dados = new();
        public List<(string rotulo, int valor)> Dados
        {
            get => _dados;
            // Only assigning a new list triggers a redraw; changing the returned list in place
            // does not. Assigning null gives an empty list.
            set { _dados = value ?? new List<(string, int)>(); InvalidateVisual(); }
        }
        public GraficoBarras() { Height = 150; }
        public override void Render(DrawingContext dc)
        {
            double w = Bounds.Width, h = Bounds.Height;
            if (w <= 0 || _dados.Count == 0) return;
            // Starting at 1 keeps the divisor positive when every value is zero or negative.
            int max = 1; foreach (var d in _dados) max = Math.Max(max, d.valor);
            // The bottom 20 px hold the labels, and 16 px above the tallest bar hold its value
            // text; each item gets an equal horizontal slot.
            double baseY = h - 20, topo = baseY - 16, passo = w / _dados.Count;
            // Bar width is 56% of the slot, clamped to 4..26 px. For example, 600 px with 12 items
            // gives a 50 px slot and a 26 px bar.
            double barra = Math.Max(4, Math.Min(26, passo * 0.56));
            var tf = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            // The half-pixel offset puts the 1 px baseline on a single pixel row so it renders
            // sharp.
            dc.DrawLine(new Pen(Ui.B("Linha"), 1), new Point(0, baseY + 0.5), new Point(w, baseY + 0.5));
            for (int i = 0; i < _dados.Count; i++)
            {
                var (rotulo, valor) = _dados[i];
                double x = i * passo + (passo - barra) / 2;
                // Zero draws a 2 px stub in the line colour; any other value gets at least 4 px,
                // so negative values also show as 4 px bars.
                double alt = valor == 0 ? 2 : Math.Max(4, topo * valor / max);
                dc.DrawRectangle(valor == 0 ? Ui.B("Linha") : Ui.B("Acento"), null, new Rect(x, baseY - alt, barra, alt), 3, 3);
                if (valor > 0)
                {
                    var ft1 = new FormattedText(valor.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, 11, Ui.B("Tx"));
                    dc.DrawText(ft1, new Point(x + barra / 2 - ft1.Width / 2, baseY - alt - 15));
                }
                // With more than 16 items, only every other label is drawn so labels overlap less.
                if (_dados.Count <= 16 || i % 2 == 0)
                {
                    var ft2 = new FormattedText(rotulo, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, 10.5, Ui.B("Mudo"));
                    dc.DrawText(ft2, new Point(i * passo + passo / 2 - ft2.Width / 2, baseY + 4));
                }
            }
        }
    }

    // ============================================================ ROSCA
    public class GraficoRosca : Control
    {
        private double _valor, _total;
        public void Definir(double valor, double total) { _valor = valor; _total = total; InvalidateVisual(); }
        public GraficoRosca() { Width = 190; Height = 190; }
        public override void Render(DrawingContext dc)
        {
            double lado = Math.Min(Bounds.Width, Bounds.Height);
            if (lado <= 0) return;
            var centro = new Point(Bounds.Width / 2, Bounds.Height / 2);
            double raio = lado / 2 - 12, espessura = 18;
            // Converts degrees measured clockwise from the top into a point on the ring; the -90
            // shift moves zero from the right side to the top.
            Point Ponto(double graus) { double a = (graus - 90) * Math.PI / 180; return new Point(centro.X + raio * Math.Cos(a), centro.Y + raio * Math.Sin(a)); }
            // Fundo da rosca
            dc.DrawEllipse(null, new Pen(Ui.B("PerigoSuave"), espessura), centro, raio, raio);
            double fracao = _total <= 0 ? 0 : Math.Max(0, Math.Min(1, _valor / _total));
            // A full sweep is drawn as a plain circle, because an arc whose end point equals its
            // start draws nothing.
            if (fracao >= 0.9999)
            {
                dc.DrawEllipse(null, new Pen(Ui.B("Ok"), espessura), centro, raio, raio);
            }
            else if (fracao > 0)
            {
                double graus = fracao * 360;
                var geo = new StreamGeometry();
                using (var gc = geo.Open())
                {
                    gc.BeginFigure(Ponto(0), false);
                    // The large-arc flag is needed past 180 degrees. For example, 3 of 4 gives 270
                    // degrees, drawn the long way round.
                    gc.ArcTo(Ponto(graus), new Size(raio, raio), 0, graus > 180, SweepDirection.Clockwise);
                    gc.EndFigure(false);
                }
                dc.DrawGeometry(null, new Pen(Ui.B("Ok"), espessura) { LineCap = PenLineCap.Round }, geo);
            }
            var tf = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal);
            var texto = new FormattedText((fracao * 100).ToString("0.#", CultureInfo.CurrentCulture) + "%", CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, tf, 30, Ui.B("Tx"));
            dc.DrawText(texto, new Point(centro.X - texto.Width / 2, centro.Y - texto.Height / 2 - 8));
            var sub = new FormattedText("convertidas", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal), 12, Ui.B("Mudo"));
            dc.DrawText(sub, new Point(centro.X - sub.Width / 2, centro.Y + 12));
        }
    }
}
