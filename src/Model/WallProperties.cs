/*
 * Holds a wall's settings. Wall reads Thickness to size its two offsets, and the other values
 * start at fixed defaults: type "Standard", gray, centre line shown.
 */
using System;
using System.Collections.Generic;

namespace XPlanner.Model
{
    [Serializable]
    public class WallProperties
    {
        /// <summary>
        /// Compares exactly with 0, matching Wall.IsZeroThickness.
        /// </summary>
        public bool IsZeroThickness => Thickness == 0;
        public double Thickness { get; set; } = 0.5;
        public string WallType { get; set; } = "Standard";
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Gray;
        public bool ShowCenterLine { get; set; } = true;
        /// <summary>
        /// Both dictionaries start empty and accept any keys or values.
        /// </summary>
        public Dictionary<string, object> CustomProperties { get; set; } =
            new Dictionary<string, object>();
        public Dictionary<string, object> CustomData { get; set; } = 
            new Dictionary<string, object>();

        public WallProperties()
        {
        }
    }
}
