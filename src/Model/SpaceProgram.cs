/*
 * Describes one space program entry: a named, colored space requirement with its department path,
 * required quantity and net area, plus the ids of rooms assigned to it, which Room adds and
 * removes itself. TotalNetArea is NetArea times Quantity and GrossArea multiplies that by
 * GrossFactor; with the defaults 200 × 1 × 1.4 gives 280. The Unassigned sentinel is recognized by
 * its fixed UniqueId.
 */
using System.Drawing;
using System.Collections.Generic;

namespace XPlanner.Model;

[Serializable]
public class SpaceProgram
{
    public const string UnassignedId = "__unassigned";

    public SpaceProgram(string name, Color color, string department = "", string subDepartment = "")
    {
        // A new random Guid in "N" format: 32 hex digits without dashes.
        UniqueId = Guid.NewGuid().ToString("N");
        Name = name;
        Color = color;
        // Null department names are stored as empty strings so FullPath's checks see them as
        // absent.
        Department = department ?? "";
        SubDepartment = subDepartment ?? "";
        RoomIdList = new List<Guid>();

        Quantity = 1;
        NetArea = 200; // Update by User
        GrossFactor = 1.4;
        Remarks = "None";
        Unit = "SF";
    }

    // Identity
    public string UniqueId { get; set; }

    // Department flags
    public bool IsDepartment { get; set; }
    public bool IsSubDepartment { get; set; }

    // Department hierarchy
    public string Department { get; set; }
    public string SubDepartment { get; set; }
    /// <summary>
    /// The sub-department appears only when a department is set too: "Clinic", "Imaging", "MRI"
    /// give "Clinic &gt; Imaging &gt; MRI", while a sub-department alone yields just the name.
    /// </summary>
    public string FullPath
    {
        get
        {
            if (!string.IsNullOrEmpty(Department) && !string.IsNullOrEmpty(SubDepartment))
                return Department + " > " + SubDepartment + " > " + Name;
            if (!string.IsNullOrEmpty(Department))
                return Department + " > " + Name;
            return Name;
        }
    }

    public string Name { get; set; }

    public Color Color { get; set; }

    public List<Guid> RoomIdList { get; set; }

    public int Quantity { get; set; }
    public double NetArea { get; set; }
    public double GrossFactor { get; set; }
    public double TotalNetArea => NetArea * Quantity;
    public double GrossArea => TotalNetArea * GrossFactor;

    public string Remarks { get; set; }

    public string Unit { get; set; }

    /// <summary>Optimal tag text color — White for dark backgrounds, Black for light backgrounds.</summary>
    public Color TagColor => Color.GetBrightness() > 0.4 ? Color.Black : Color.White;

    /// <summary>Sentinel program for rooms with no assignment.</summary>
    public static SpaceProgram Unassigned => new SpaceProgram("Unassigned", Color.LightBlue)
    {
        UniqueId = UnassignedId,
        NetArea = 0,
    };

    /// <summary>
    /// Compares ids, not references, because each read of Unassigned builds a new instance.
    /// </summary>
    public bool IsUnassigned => UniqueId == UnassignedId;
}
