using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DallaTo.Controls
{
    /// <summary>
    /// Grafico de linea chico para historiales en vivo (CPU, RAM, GPU): la serie ocupa todo el
    /// ancho, de 0 abajo a <see cref="MaxValue"/> arriba, con el area bajo la linea rellena.
    /// </summary>
    public class LiveChart : FrameworkElement
    {
        private double[] _values = new double[0];

        public double MaxValue { get; set; } = 100;
        public Brush LineBrush { get; set; } = Brushes.White;
        public Brush FillBrush { get; set; }

        /// <summary>Copia los valores y redibuja; los que pasan de MaxValue quedan en el borde.</summary>
        public void SetValues(IEnumerable<double> values)
        {
            _values = values == null ? new double[0] : values.ToArray();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (_values.Length < 2 || w <= 0 || h <= 0 || MaxValue <= 0) return;
            double step = w / (_values.Length - 1);
            var points = new Point[_values.Length];
            for (int i = 0; i < _values.Length; i++)
            {
                double v = Math.Max(0, Math.Min(MaxValue, _values[i]));
                points[i] = new Point(i * step, h - v / MaxValue * h);
            }

            if (FillBrush != null)
            {
                var area = new StreamGeometry();
                using (var ctx = area.Open())
                {
                    ctx.BeginFigure(new Point(0, h), true, true);
                    ctx.PolyLineTo(points, false, true);
                    ctx.LineTo(new Point(w, h), false, true);
                }
                area.Freeze();
                dc.DrawGeometry(FillBrush, null, area);
            }

            var line = new StreamGeometry();
            using (var ctx = line.Open())
            {
                ctx.BeginFigure(points[0], false, false);
                ctx.PolyLineTo(points.Skip(1).ToList(), true, true);
            }
            line.Freeze();
            dc.DrawGeometry(null, new Pen(LineBrush, 1.6) { LineJoin = PenLineJoin.Round }, line);
        }
    }
}
