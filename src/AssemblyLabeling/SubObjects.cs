/*
 * Defines plain value holders for corridor points, links and label points, and builds a
 * cross-section of a corridor at one station. Build adds the station to the first region of the
 * first baseline and rebuilds the corridor so an applied assembly exists there. It then reads the
 * applied subassemblies twice: once for points with their codes, and once for links as start and
 * end offset-elevation pairs. Both lists are returned together in a SubassemblyCollection.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace AssemblyLabeling
{
    /// <summary>
    /// Offset and Elevation hold the Y and Z of a point's station-offset-elevation location
    /// relative to the baseline.
    /// </summary>
    struct CorridorPoint
    {
        public double Offset { get; set; }
        public double Elevation { get; set; }
        public List<string> Codes { get; set; }
    }


    struct CorridorLink
    {
        public double StartOffset { get; set; }
        public double StartElevation { get; set; }
        public double EndOffset { get; set; }
        public double EndElevation { get; set; }
    }
    class CorridorSectionBuilder
    {
        private ObjectId corridorId;
        private double station;
        public CorridorSectionBuilder(ObjectId corridorId, double station)
        {
            this.corridorId = corridorId;
            this.station = station;

        }


        public SubassemblyCollection Build()
        {
            using (var transaction = corridorId.Database.TransactionManager.StartTransaction())
            {
                // Opened for write because a station is added and the corridor is rebuilt. Only
                // baseline 0 and its region 0 are used, so other baselines and regions are not
                // sectioned.
                var corridor = transaction.GetObject(corridorId, OpenMode.ForWrite) as Corridor;
                var baseline = corridor.Baselines[0];
                var region = baseline.BaselineRegions[0];
                region.AddStation(station, Strings.StringTable.GetSectionStationDescription());
                // Rebuild has to follow AddStation so that GetItemAt can find an applied assembly
                // at the new station.
                corridor.Rebuild();
                var appliedAssembly = region.AppliedAssemblies.GetItemAt(station);

                var points = new List<CorridorPoint>();
                foreach (var subassembly in appliedAssembly.GetAppliedSubassemblies())
                {
                    // A matcher and a reader are made per subassembly, so label codes are looked
                    // up only among that subassembly's own point ids.
                    var matcher = new PointMatcher(subassembly.SubassemblyId);
                    var reader = new SubassemblyReader(subassembly.SubassemblyId);
                    var labelCodes = reader.GetPointLabelCodes();
                    foreach (CalculatedPoint point in subassembly.Points)
                    {
                        var pointId = matcher.FindBestPoint(point);
                        var location = point.StationOffsetElevationToBaseline;

                        var corridorPoint = new CorridorPoint() { Offset = location.Y, Elevation = location.Z, Codes = new List<string>() };
                        // Codes from the subassembly's point labels win when a non-empty list
                        // exists for the matched point id; otherwise the calculated point's
                        // corridor codes are copied. Example: a point matched to an id whose label
                        // codes are ["A"] gets ["A"] whatever its corridor codes are.
                        if (labelCodes.Keys.Contains(pointId) && labelCodes[pointId].Count > 0)
                        {
                            var codes = labelCodes[pointId];
                            corridorPoint.Codes = codes;
                        }
                        else
                        {
                            corridorPoint.Codes = point.CorridorCodes.ToList();
                        }

                        points.Add(corridorPoint);
                    }
                }

                var links = new List<CorridorLink>();
                foreach (var subassembly in appliedAssembly.GetAppliedSubassemblies())
                {


                    foreach (var link in subassembly.Links)
                    {

                        // Each link contributes its first two calculated points as start and end,
                        // using Y as the offset and Z as the elevation, as is done for points.
                        links.Add(new CorridorLink() { StartOffset = link.CalculatedPoints[0].StationOffsetElevationToBaseline.Y, StartElevation = link.CalculatedPoints[0].StationOffsetElevationToBaseline.Z, EndOffset = link.CalculatedPoints[1].StationOffsetElevationToBaseline.Y, EndElevation = link.CalculatedPoints[1].StationOffsetElevationToBaseline.Z });
                    }
                }
                return new SubassemblyCollection() { Points = points, Links = links };
            }
        }
    }
    struct LabelPoint
    {
        public Point3d Position { get; set; }
        public Vector3d Direction { get; set; }
        public List<string> Codes { get; set; }
    }
}
