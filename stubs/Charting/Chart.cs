// Stand-in for System.Windows.Forms.DataVisualization.Charting (Mono's assembly throws
// NotImplementedException when a series is added): a Chart control with only the members the
// plot code uses. Each series is drawn as a line scaled to the first chart area's axes; an axis
// whose Minimum equals its Maximum takes the points' range.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Line }

    public class Axis
    {
        /// <summary>
        /// Minimum and Maximum both start at 0, so an axis that is never set counts as
        /// equal-limited and Range autoscales it; the library's axis defaults to NaN (automatic)
        /// instead.
        /// </summary>
        public double Minimum, Maximum;
        public string Title;
    }

    public class ChartArea
    {
        public Axis AxisX = new Axis(), AxisY = new Axis();
    }

    public class ChartAreaCollection
    {
        internal List<ChartArea> list = new List<ChartArea>();
        public void Add(ChartArea area) { list.Add(area); }
        public ChartArea this[int index] { get { return list[index]; } }
    }

    public class DataPointCollection
    {
        internal List<double> X = new List<double>(), Y = new List<double>();
        Chart chart;
        internal DataPointCollection(Chart chart) { this.chart = chart; }
        public int Count { get { return X.Count; } }
        public void AddXY(double x, double y) { X.Add(x); Y.Add(y); chart.Invalidate(); }
        public void RemoveAt(int index) { X.RemoveAt(index); Y.RemoveAt(index); }
        public void Clear() { X.Clear(); Y.Clear(); }
    }

    public class Series
    {
        public string Name;
        /// <summary>
        /// A series whose Color is never set is drawn with Color.Empty, which is transparent,
        /// whereas the library picks a palette colour for it.
        /// </summary>
        public Color Color;
        public SeriesChartType ChartType;
        public DataPointCollection Points;
    }

    public class SeriesCollection
    {
        internal List<Series> list = new List<Series>();
        Chart chart;
        internal SeriesCollection(Chart chart) { this.chart = chart; }
        public Series Add(string name)
        {
            Series s = new Series { Name = name, Points = new DataPointCollection(chart) };
            list.Add(s);
            return s;
        }
        public void Clear() { list.Clear(); chart.Invalidate(); }
        public Series this[int index] { get { return list[index]; } }
    }

    public class Chart : Control
    {
        public SeriesCollection Series;
        public ChartAreaCollection ChartAreas = new ChartAreaCollection();

        public Chart() { Series = new SeriesCollection(this); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.list.Count == 0)
                return;
            Axis ax = ChartAreas[0].AxisX, ay = ChartAreas[0].AxisY;
            Rectangle r = new Rectangle(40, 10, Width - 50, Height - 40);
            e.Graphics.DrawRectangle(Pens.Gray, r);
            e.Graphics.DrawString(ax.Title, Font, Brushes.Black, r.Left, r.Bottom + 10);
            e.Graphics.DrawString(ay.Title, Font, Brushes.Black, 0, 0);
            double x0, x1, y0, y1;
            Range(ax, s => s.Points.X, out x0, out x1);
            Range(ay, s => s.Points.Y, out y0, out y1);
            e.Graphics.SetClip(r);
            foreach (Series s in Series.list)
            {
                if (s.Points.Count < 2)
                    continue;
                PointF[] p = new PointF[s.Points.Count];
                for (int i = 0; i < p.Length; i++)
                    p[i] = new PointF((float)(r.Left + (s.Points.X[i] - x0) / (x1 - x0) * r.Width),
                                      (float)(r.Bottom - (s.Points.Y[i] - y0) / (y1 - y0) * r.Height));
                using (Pen pen = new Pen(s.Color))
                    e.Graphics.DrawLines(pen, p);
            }
        }

        // The axis limits, or the points' range when the axis has none.
        void Range(Axis a, Func<Series, List<double>> values, out double min, out double max)
        {
            min = a.Minimum;
            max = a.Maximum;
            if (min != max)
                return;
            min = double.MaxValue;
            max = double.MinValue;
            foreach (Series s in Series.list)
                foreach (double v in values(s))
                {
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
        }
    }
}
