/*
 * Draws a ring chart from a bindable collection of slice view models, with one filled Path per
 * slice on ChartCanvas. Assigning Slices moves the CollectionChanged subscription from the old
 * collection to the new one and redraws. Every later add, remove or reset in that collection
 * redraws again. Redraw clears the canvas and rebuilds all shapes from each slice's StartAngle,
 * SweepAngle and Fill, and CreateArcSegment does the geometry. Changes to a slice's own properties
 * raise no CollectionChanged, so they do not redraw by themselves.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using XPlanner.UI.ViewModels;

namespace XPlanner.UI.Controls
{
    public partial class DonutChart : UserControl
    {
        public static readonly DependencyProperty SlicesProperty =
            DependencyProperty.Register(nameof(Slices),
                typeof(ObservableCollection<PieSliceViewModel>),
                typeof(DonutChart),
                new PropertyMetadata(null, OnSlicesChanged));

        public ObservableCollection<PieSliceViewModel> Slices
        {
            get => (ObservableCollection<PieSliceViewModel>)GetValue(SlicesProperty);
            set => SetValue(SlicesProperty, value);
        }

        public DonutChart()
        {
            InitializeComponent();
        }

        private static void OnSlicesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (DonutChart)d;
            // Unhooking the old collection keeps it from redrawing this chart after it has been
            // replaced.
            if (e.OldValue is ObservableCollection<PieSliceViewModel> oldCol)
                oldCol.CollectionChanged -= chart.OnSlicesCollectionChanged;
            if (e.NewValue is ObservableCollection<PieSliceViewModel> newCol)
                newCol.CollectionChanged += chart.OnSlicesCollectionChanged;
            chart.Redraw();
        }

        private void OnSlicesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Redraw();
        }

        private void Redraw()
        {
            // Clearing first means a null or empty Slices leaves a blank canvas rather than stale
            // shapes.
            ChartCanvas.Children.Clear();
            if (Slices == null || Slices.Count == 0) return;

            // The geometry is fixed: centre (80,80) and a ring from radius 48 to 75, so shapes
            // span 5 to 155 on each axis.
            double cx = 80, cy = 80;
            double outerR = 75, innerR = 48;
            double gapAngle = 1.5; // degrees gap between slices

            foreach (var slice in Slices)
            {
                // Slices under 0.1 degrees are skipped entirely.
                if (slice.SweepAngle < 0.1) continue;

                // Half the gap is cut from each end, so StartAngle 0 with SweepAngle 90 draws from
                // 0.75 to 89.25 degrees. The 0.5 floor keeps a 1-degree slice visible as a
                // 0.5-degree sliver. A single 360-degree slice becomes 358.5, so its arc ends
                // never coincide.
                double start = slice.StartAngle + gapAngle / 2.0;
                double sweep = Math.Max(slice.SweepAngle - gapAngle, 0.5);

                var path = CreateArcSegment(cx, cy, outerR, innerR, start, sweep, slice.Fill);
                ChartCanvas.Children.Add(path);
            }
        }

        private static Path CreateArcSegment(double cx, double cy,
            double outerR, double innerR, double startDeg, double sweepDeg, Brush fill)
        {
            // Angle 0 points right of the centre. Because screen y grows downward, increasing
            // angles turn clockwise, which matches SweepDirection.Clockwise on the outer arc.
            double startRad = startDeg * Math.PI / 180.0;
            double endRad = (startDeg + sweepDeg) * Math.PI / 180.0;
            // The flag picks the longer of the two possible arcs between the end points; without
            // it a 270-degree slice would render as its 90-degree complement.
            bool isLargeArc = sweepDeg > 180;

            var outerStart = new Point(cx + outerR * Math.Cos(startRad),
                                       cy + outerR * Math.Sin(startRad));
            var outerEnd = new Point(cx + outerR * Math.Cos(endRad),
                                     cy + outerR * Math.Sin(endRad));
            var innerEnd = new Point(cx + innerR * Math.Cos(endRad),
                                     cy + innerR * Math.Sin(endRad));
            var innerStart = new Point(cx + innerR * Math.Cos(startRad),
                                       cy + innerR * Math.Sin(startRad));

            // The outer arc runs forward, a straight line goes inward, and the inner arc runs
            // back; IsClosed then adds the closing line to outerStart, giving one ring wedge.
            var figure = new PathFigure { StartPoint = outerStart, IsClosed = true };

            figure.Segments.Add(new ArcSegment(outerEnd, new Size(outerR, outerR),
                0, isLargeArc, SweepDirection.Clockwise, true));
            figure.Segments.Add(new LineSegment(innerEnd, true));
            figure.Segments.Add(new ArcSegment(innerStart, new Size(innerR, innerR),
                0, isLargeArc, SweepDirection.Counterclockwise, true));

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);

            return new Path { Data = geometry, Fill = fill };
        }
    }
}
