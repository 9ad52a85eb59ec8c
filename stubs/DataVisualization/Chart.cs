// Stand-in for the framework's Chart control (System.Windows.Forms.DataVisualization.Charting).
// Mono's own assembly throws NotImplementedException at the first ChartAreas.Add, and no package
// registry serves a working one. It holds only the members that src/ calls, and paints plainly:
// the title, the axes with their titles and end values, and each series as a line or as columns
// scaled to its data. The project references it only when not building on Windows.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Line, Column }

    public enum Docking { Top, Right, Bottom, Left }

    public class LabelStyle
    {
        public string Format { get; set; } = "";
    }

    /// <summary>
    /// Grid lines are never painted in this stub, so Interval and LineColor have no effect, whereas
    /// the real Chart draws major grid lines at the grid interval.
    /// </summary>
    public class Grid
    {
        public double Interval { get; set; }
        public Color LineColor { get; set; } = Color.Black;
    }

    public class Axis
    {
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public Grid MajorGrid { get; } = new Grid();
        public double Interval { get; set; }
        public string Title { get; set; } = "";

        internal string label(double value)
        {
            if (LabelStyle.Format.Contains("{"))
            {
                return string.Format(LabelStyle.Format, value);
            }
            return value.ToString(LabelStyle.Format == "" ? "G4" : LabelStyle.Format);
        }
    }

    public class ChartArea
    {
        public string Name { get; set; }
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    /// <summary>
    /// Legends are stored but never painted in this stub; the real Chart draws each legend listing
    /// its series.
    /// </summary>
    public class Legend
    {
        public Docking Docking { get; set; }
    }

    public class Title
    {
        public Title() { }
        public Title(string text) { Text = text; }
        public string Name { get; set; }
        public string Text { get; set; } = "";
    }

    public class TitleCollection : Collection<Title>
    {
        /// <summary>
        /// This stub puts the string into Text, so it gets drawn; the real
        /// TitleCollection.Add(string) uses the string as the new title's Name and leaves its text
        /// empty.
        /// </summary>
        public Title Add(string text)
        {
            Title title = new Title(text);
            Add(title);
            return title;
        }
    }

    public class DataPointCollection
    {
        internal List<double> x_values = new List<double>();
        internal List<double> y_values = new List<double>();

        public int Count { get { return x_values.Count; } }

        public void DataBindXY(IEnumerable xValue, IEnumerable yValue)
        {
            x_values = xValue.Cast<object>().Select(v => Convert.ToDouble(v)).ToList();
            y_values = yValue.Cast<object>().Select(v => Convert.ToDouble(v)).ToList();
        }
    }

    public class Series
    {
        public Series() { }
        public Series(string name) { Name = name; }
        public string Name { get; set; } = "Series";
        public SeriesChartType ChartType { get; set; }
        public int BorderWidth { get; set; } = 1;
        /// <summary>
        /// ToolTip is stored but never shown here, whereas the real Chart shows it when the pointer
        /// rests on a data point.
        /// </summary>
        public string ToolTip { get; set; }
        public Font Font { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class DataManipulator
    {
        private readonly Chart chart;

        internal DataManipulator(Chart owner) { chart = owner; }

        /// <summary>One table per series, named after it, with an X and a Y column.</summary>
        public DataSet ExportSeriesValues()
        {
            DataSet ds = new DataSet();
            foreach (Series series in chart.Series)
            {
                DataTable table = new DataTable(series.Name);
                table.Columns.Add("X", typeof(double));
                table.Columns.Add("Y", typeof(double));
                for (int i = 0; i < series.Points.Count; i++)
                {
                    table.Rows.Add(series.Points.x_values[i], series.Points.y_values[i]);
                }
                ds.Tables.Add(table);
            }
            return ds;
        }
    }

    public class Chart : Control
    {
        private static readonly Color[] palette = { Color.RoyalBlue, Color.OrangeRed, Color.SeaGreen, Color.Purple };

        public Chart()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
            DataManipulator = new DataManipulator(this);
        }

        public Collection<ChartArea> ChartAreas { get; } = new Collection<ChartArea>();
        public Collection<Legend> Legends { get; } = new Collection<Legend>();
        public Collection<Series> Series { get; } = new Collection<Series>();
        public TitleCollection Titles { get; } = new TitleCollection();
        public DataManipulator DataManipulator { get; }

        /// <summary>
        /// This stub only repaints. The real ResetAutoValues resets the automatically calculated
        /// axis values so they are worked out again from the data, which this stub does anyway on
        /// every paint.
        /// </summary>
        public void ResetAutoValues()
        {
            Invalidate();
        }

        public void SaveImage(Stream imageStream, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    draw(graphics);
                }
                bitmap.Save(imageStream, format);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            draw(e.Graphics);
        }

        private void draw(Graphics gr)
        {
            gr.Clear(BackColor);
            Font font = Font;
            string title = string.Join("  ", Titles.Select(t => t.Text));
            SizeF title_size = gr.MeasureString(title, font, Width);
            gr.DrawString(title, font, Brushes.Black, new RectangleF(0, 2, Width, title_size.Height),
                          new StringFormat { Alignment = StringAlignment.Center });

            Rectangle plot = new Rectangle(60, (int)title_size.Height + 8, Width - 75, Height - (int)title_size.Height - 45);
            if (plot.Width < 10 || plot.Height < 10)
            {
                return;
            }
            Axis axis_x = ChartAreas.Count > 0 ? ChartAreas[0].AxisX : new Axis();
            Axis axis_y = ChartAreas.Count > 0 ? ChartAreas[0].AxisY : new Axis();

            List<Series> shown = Series.Where(s => s.Points.Count > 0).ToList();
            double x_min = 0, x_max = 1, y_min = 0, y_max = 1;
            if (shown.Count > 0)
            {
                x_min = shown.Min(s => s.Points.x_values.Min());
                x_max = shown.Max(s => s.Points.x_values.Max());
                y_min = Math.Min(0, shown.Min(s => s.Points.y_values.Min()));
                y_max = Math.Max(0, shown.Max(s => s.Points.y_values.Max()));
            }
            if (x_max <= x_min) { x_max = x_min + 1; }
            if (y_max <= y_min) { y_max = y_min + 1; }
            Func<double, float> to_x = x => (float)(plot.Left + (x - x_min) / (x_max - x_min) * plot.Width);
            Func<double, float> to_y = y => (float)(plot.Bottom - (y - y_min) / (y_max - y_min) * plot.Height);

            gr.DrawLine(Pens.Black, plot.Left, plot.Top, plot.Left, plot.Bottom);
            gr.DrawLine(Pens.Black, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            gr.DrawString(axis_x.label(x_min), font, Brushes.Black, plot.Left, plot.Bottom + 2);
            string x_max_label = axis_x.label(x_max);
            gr.DrawString(x_max_label, font, Brushes.Black, plot.Right - gr.MeasureString(x_max_label, font).Width, plot.Bottom + 2);
            gr.DrawString(axis_x.Title, font, Brushes.Black, plot.Left + plot.Width / 2 - gr.MeasureString(axis_x.Title, font).Width / 2, plot.Bottom + 16);
            gr.DrawString(axis_y.label(y_max), font, Brushes.Black, 2, plot.Top);
            gr.DrawString(axis_y.label(y_min), font, Brushes.Black, 2, plot.Bottom - font.Height);
            gr.DrawString(axis_y.Title, font, Brushes.Black, 2, plot.Top + plot.Height / 2 - font.Height / 2);

            for (int s = 0; s < shown.Count; s++)
            {
                Color color = palette[s % palette.Length];
                DataPointCollection points = shown[s].Points;
                if (shown[s].ChartType == SeriesChartType.Column)
                {
                    float width = Math.Max(1f, (float)plot.Width / points.Count - 1);
                    using (Brush brush = new SolidBrush(color))
                    {
                        for (int i = 0; i < points.Count; i++)
                        {
                            float top = Math.Min(to_y(points.y_values[i]), to_y(0));
                            float height = Math.Abs(to_y(points.y_values[i]) - to_y(0));
                            gr.FillRectangle(brush, to_x(points.x_values[i]) - width / 2, top, width, Math.Max(height, 1));
                        }
                    }
                }
                else if (points.Count > 1)
                {
                    using (Pen pen = new Pen(color, shown[s].BorderWidth))
                    {
                        gr.DrawLines(pen, Enumerable.Range(0, points.Count)
                            .Select(i => new PointF(to_x(points.x_values[i]), to_y(points.y_values[i]))).ToArray());
                    }
                }
            }
        }
    }
}
