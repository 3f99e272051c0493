using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Voyager.Utils
{
    /// <summary>
    /// A line from (X1, Y1) to (X2, Y2) with an arrow head ArrowLength long at (X2, Y2). The shaft
    /// is pathfigLine/polysegLine and the head pathfigHead2/polysegHead2. pathfigHead1/polysegHead1
    /// stands for a head at (X1, Y1); that end has none, so it has no points.
    /// </summary>
    public class ArrowLine : Shape
    {
        /// <summary>
        /// The angle between the two sides of a head, in degrees.
        /// </summary>
        const double HEAD_ANGLE = 45;

        public static readonly DependencyProperty X1Property = register("X1", 0.0);
        public static readonly DependencyProperty Y1Property = register("Y1", 0.0);
        public static readonly DependencyProperty X2Property = register("X2", 0.0);
        public static readonly DependencyProperty Y2Property = register("Y2", 0.0);
        public static readonly DependencyProperty ArrowLengthProperty = register("ArrowLength", 12.0);

        public PathFigure pathfigLine = new PathFigure();
        public PolyLineSegment polysegLine = new PolyLineSegment();
        public PathFigure pathfigHead1 = new PathFigure();
        public PolyLineSegment polysegHead1 = new PolyLineSegment();
        public PathFigure pathfigHead2 = new PathFigure();
        public PolyLineSegment polysegHead2 = new PolyLineSegment();
        PathGeometry pathgeo = new PathGeometry();

        public ArrowLine()
        {
            pathfigLine.Segments.Add(polysegLine);
            pathfigHead1.Segments.Add(polysegHead1);
            pathfigHead2.Segments.Add(polysegHead2);
            pathgeo.Figures.Add(pathfigLine);
            pathgeo.Figures.Add(pathfigHead1);
            pathgeo.Figures.Add(pathfigHead2);
            updateFigures();
        }

        public double X1
        {
            get { return (double)GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }

        public double Y1
        {
            get { return (double)GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public double X2
        {
            get { return (double)GetValue(X2Property); }
            set { SetValue(X2Property, value); }
        }

        public double Y2
        {
            get { return (double)GetValue(Y2Property); }
            set { SetValue(Y2Property, value); }
        }

        public double ArrowLength
        {
            get { return (double)GetValue(ArrowLengthProperty); }
            set { SetValue(ArrowLengthProperty, value); }
        }

        protected override Geometry DefiningGeometry
        {
            get { return pathgeo; }
        }

        static DependencyProperty register(string name, double defaultValue)
        {
            return DependencyProperty.Register(name, typeof(double), typeof(ArrowLine),
                new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsMeasure,
                    (d, e) => ((ArrowLine)d).updateFigures()));
        }

        /// <summary>
        /// The figures are kept up to date on every change, so they can be read at once.
        /// </summary>
        void updateFigures()
        {
            Point start = new Point(X1, Y1);
            Point end = new Point(X2, Y2);
            pathfigLine.StartPoint = start;
            polysegLine.Points.Clear();
            polysegLine.Points.Add(end);

            polysegHead1.Points.Clear();
            polysegHead2.Points.Clear();
            Vector back = start - end;
            if (back.Length > 0)
            {
                back.Normalize();
                back *= ArrowLength;
                Matrix rotation = new Matrix();
                rotation.Rotate(HEAD_ANGLE / 2);
                pathfigHead2.StartPoint = end + back * rotation;
                polysegHead2.Points.Add(end);
                rotation.Rotate(-HEAD_ANGLE);
                polysegHead2.Points.Add(end + back * rotation);
            }
        }
    }
}
