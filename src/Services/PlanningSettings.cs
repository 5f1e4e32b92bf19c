using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using XPlanner.Model;

namespace XPlanner.Services
{
    /// <summary>
    /// Settings of the planning engine and the panel for one document.
    /// </summary>
    public class PlanningSettings
    {
        /// <summary>
        /// DocSettings is built from the document here and replaced on every ReadFrom.
        /// </summary>
        public PlanningSettings(RhinoDoc doc)
        {
            ReadFrom(doc);
        }

        public RhinoDoc CurrentDoc { get; private set; }
        public DocSettings DocSettings { get; private set; }
        public LabelSettings LabelSettings { get; } = new LabelSettings();
        public WallSettings WallSettings { get; } = new WallSettings();
        public BakeSettings BakeSettings { get; set; } = new BakeSettings();

        /// <summary>Indices of the wall layers the engine watches.</summary>
        public List<int> MonitoredLayers { get; } = new List<int>();
        public string SelectedRoomHatchStyleId { get; set; }
        public string EditRoomAlias { get; set; } = "er";

        /// <summary>Takes the document-derived settings from the document.</summary>
        public void ReadFrom(RhinoDoc doc)
        {
            // A new DocSettings resets BasePlane to WorldXY. Walls already built keep the plane
            // they copied.
            CurrentDoc = doc;
            DocSettings = new DocSettings(doc);
        }
    }

    /// <summary>
    /// Settings that come from the document: tolerances, units and the base plane.
    /// </summary>
    public class DocSettings
    {
        /// <summary>Walls meeting at less than this angle, or this close to a straight line, are not mitred.</summary>
        private const double AcuteAngleDegrees = 1.0;

        public DocSettings(RhinoDoc doc)
        {
            CurrentDoc = doc;
        }

        public RhinoDoc CurrentDoc { get; }
        public Plane BasePlane { get; private set; } = Plane.WorldXY;
        /// <summary>
        /// Read from the document on every access; without a document these fall back to 0.01 and
        /// one degree.
        /// </summary>
        public double ModelAbsTolerance => CurrentDoc?.ModelAbsoluteTolerance ?? 0.01;
        public double ModelAngleToleranceRadians => CurrentDoc?.ModelAngleToleranceRadians ?? Math.PI / 180.0;
        /// <summary>
        /// One degree is about 0.01745 radians.
        /// </summary>
        public double AcuteAngleRadians => AcuteAngleDegrees * Math.PI / 180.0;

        /// <summary>Area unit written after a room's area: square feet for imperial models, square meters otherwise.</summary>
        public string DocUnit
        {
            get
            {
                // Units other than the six listed, including None, give M².
                var unit = CurrentDoc?.ModelUnitSystem ?? UnitSystem.None;
                bool isImperial = unit == UnitSystem.Inches || unit == UnitSystem.Feet || unit == UnitSystem.Yards
                               || unit == UnitSystem.Miles || unit == UnitSystem.Microinches || unit == UnitSystem.Mils;
                return isImperial ? "SF" : "M²";
            }
        }

        /// <summary>
        /// Plane is a struct copied by each Wall constructor, so only walls created afterwards use
        /// the new plane.
        /// </summary>
        public void SetNewBasePlane(Plane plane)
        {
            BasePlane = plane;
        }
    }

    public class LabelSettings
    {
        public double DefaultTextSize { get; set; } = 0.5;
        public TagStylePreset TagStylePreset { get; set; } = TagStylePreset.NameAndArea;
    }

    public class WallSettings
    {
        /// <summary>Thickness of a wall whose layer name gives none, in model units.</summary>
        public double DefaultThickness { get; set; } = 0.5;
    }

    /// <summary>
    /// Colours and line weights of baked walls.
    /// </summary>
    public class BakeSettings
    {
        public Color WallHatchColor { get; set; } = Color.Black;
        public Color WallBoundaryLineColor { get; set; } = Color.Black;
        public double WallBoundaryLineWeight { get; set; } = 0.5;
        public Color WallOuterBoundaryLineColor { get; set; } = Color.Black;
        public double WallOuterBoundaryLineWeight { get; set; } = 1.0;
    }
}
