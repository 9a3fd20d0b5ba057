/*
 * Defines a label entity for the codes of a subassembly point or link (IsPointLabel), holding its
 * placement (position, direction, offset, elevation, label height), the codes it shows, their
 * colour, and whether it belongs to an assembly, alignment or profile. The short constructor
 * passes LabelType.Assembly with zero offset, elevation and label height on to the full one. All
 * values are fixed at construction except FontSize, which starts at 1.0, and OffsetX and OffsetY.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace WuKongMgd
{
    /// <summary>
    /// Red is 1 and the rest follow in order up to Magenta at 6; the value is stored as
    /// Entity.ColorIndex.
    /// </summary>
    public enum ColorIndex { Red = 1, Yellow, Green, Cyan, Blue, Magenta }

    public enum LabelType { Assembly, Alignment, Profile }

    /// <summary>
    /// The runtime class dictionary finds this class by the name CTGCodeLabel given here.
    /// </summary>
    [Wrapper("CTGCodeLabel")]
    public class MgCTGCodeLabel : Entity
    {
        public MgCTGCodeLabel(ObjectId subassemblyId, Point3d position, Vector3d direction, List<string> codes, ColorIndex colorIndex, bool isPointLabel)
            : this(subassemblyId, position, 0, 0, 0, direction, codes, colorIndex, LabelType.Assembly, isPointLabel)
        {
        }

        public MgCTGCodeLabel(ObjectId subassemblyId, Point3d position, double offset, double elevation, double labelHeight, Vector3d direction, List<string> codes, ColorIndex colorIndex, LabelType labelType, bool isPointLabel)
        {
            SubassemblyId = subassemblyId;
            Position = position;
            Offset = offset;
            Elevation = elevation;
            LabelHeight = labelHeight;
            Direction = direction;
            // The list given is kept, not copied, so later changes by the caller show in Codes.
            Codes = codes;
            ColorIndex = (int)colorIndex;
            LabelType = labelType;
            IsPointLabel = isPointLabel;
        }

        public ObjectId SubassemblyId { get; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public List<string> Codes { get; }
        public double Offset { get; }
        public double Elevation { get; }
        public double LabelHeight { get; }
        public LabelType LabelType { get; }
        public bool IsPointLabel { get; }
        public double FontSize { get; set; } = 1.0;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
    }
}
