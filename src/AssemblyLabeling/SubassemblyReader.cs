/*
 * Turns a Civil 3D subassembly's points and links into label records and code lists, and matches
 * points and links calculated on a corridor back to the subassembly's own by distance in offset
 * and elevation. SubassemblyReader and PointMatcher each open the subassembly once, in the
 * constructor, through ObjectId.GetObject. AutoCAD needs a transaction already open on the
 * database for that call. Each class keeps the object for all later calls, and station plays no
 * part in any of them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AssemblyLabeling
{
    class SubassemblyCollection
    {
        public List<CorridorPoint> Points { get; set; }
        public List<CorridorLink> Links { get; set; }
    }

    class SubassemblyReader
    {
        private Subassembly subassembly;

        public SubassemblyReader(ObjectId subassemblyId)
        {
            subassembly = subassemblyId.GetObject(OpenMode.ForRead) as Subassembly;
        }

        public List<LabelPoint> LoadPointRecords()
        {
            // Every point label points straight up the Y axis, whatever the subassembly's shape;
            // the position is the point's XYZ as the subassembly places it.
            return subassembly.Points.Select(p => new LabelPoint() { Position = p.GetXYZ(), Direction = Vector3d.YAxis, Codes = p.Codes.ToList() }).ToList();
        }

        public List<LabelPoint> LoadLinkRecords()
        {
            var result = new List<LabelPoint>();
            foreach (var link in subassembly.Links)
            {
                Point3d start = link.Points[0].GetXYZ(), end = link.Points[1].GetXYZ();
                // Only the first two points of a link are read: the label sits at their midpoint
                // and faces along the link. With points (100,50) and (103.5,49.93), the label
                // stands at (101.75,49.965) with direction (3.5,-0.07) normalised to about
                // (0.9998,-0.02).
                result.Add(new LabelPoint() { Position = start + (end - start) * 0.5, Direction = (end - start).GetNormal(), Codes = link.Codes.ToList() });
            }
            return result;
        }

        public Dictionary<int, List<string>> GetPointLabelCodes()
        {
            // Keyed by point index; ToDictionary throws if two points share an index.
            return subassembly.Points.ToDictionary(p => p.Index, p => p.Codes.ToList());
        }

        public Dictionary<int, List<string>> GetLinkLabelCodes()
        {
            return subassembly.Links.ToDictionary(l => l.Index, l => l.Codes.ToList());
        }
    }

    class PointMatcher
    {
        private Subassembly subassembly;

        public PointMatcher(ObjectId subassemblyId)
        {
            subassembly = subassemblyId.GetObject(OpenMode.ForRead) as Subassembly;
        }

        // the subassembly point nearest in (offset, elevation) to the corridor's point
        public int FindBestPoint(CalculatedPoint point)
        {
            return subassembly.Points.MinBy(p => Distance(p, point)).Index;
        }

        // the subassembly link whose two points are nearest to the corridor link's two points
        public int FindBestLink(CalculatedLink link)
        {
            // Endpoints are compared in order, first with first and second with second, so a link
            // stored the other way round scores the cross distances.
            return subassembly.Links.MinBy(l => Distance(l.Points[0], link.CalculatedPoints[0]) + Distance(l.Points[1], link.CalculatedPoints[1])).Index;
        }

        private static double Distance(Point point, CalculatedPoint calculatedPoint)
        {
            var location = calculatedPoint.StationOffsetElevationToBaseline;
            // Y of the baseline station-offset-elevation is the offset and Z the elevation;
            // subassembly point (3.45,-0.06) against corridor point (3.5,-0.07) gives
            // sqrt(0.0025+0.0001), about 0.051.
            return Math.Sqrt(Math.Pow(point.Offset - location.Y, 2) + Math.Pow(point.Elevation - location.Z, 2));
        }
    }
}
