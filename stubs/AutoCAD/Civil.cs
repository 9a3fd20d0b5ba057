// Stand-in of the Civil 3D .NET API: assemblies, subassemblies, a straight alignment, a profile of straight
// grades, a grid surface and a corridor that applies its assembly at each station. Not Civil 3D's own logic.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil
{
    public class PointNotOnEntityException : Exception
    {
        public PointNotOnEntityException(string message) : base(message) { }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public class Assembly : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public Assembly(Point3d location) { Location = location; }
        public Point3d Location { get; }
        public List<AssemblyGroup> Groups { get; } = new List<AssemblyGroup> { new AssemblyGroup() };
        public List<OffsetAssembly> OffsetAssemblies { get; } = new List<OffsetAssembly>();

        /// <summary>Adds the subassembly to the assembly's first group.</summary>
        public void AddSubassembly(ObjectId subassemblyId)
        {
            ((Subassembly)subassemblyId.GetObject(OpenMode.ForWrite)).AssemblyId = ObjectId;
            Groups[0].SubassemblyIds.Add(subassemblyId);
        }
    }

    public class AssemblyGroup
    {
        internal readonly List<ObjectId> SubassemblyIds = new List<ObjectId>();
        public List<ObjectId> GetSubassemblyIds() => SubassemblyIds.ToList();
    }

    public class OffsetAssembly
    {
        public List<AssemblyGroup> Groups { get; } = new List<AssemblyGroup>();
    }

    public class Subassembly : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public ObjectId AssemblyId { get; internal set; }
        public List<Point> Points { get; } = new List<Point>();
        public List<Link> Links { get; } = new List<Link>();

        public Point AddPoint(double offset, double elevation, string[] codes)
        {
            var point = new Point(this, Points.Count, offset, elevation, codes);
            Points.Add(point);
            return point;
        }

        public Link AddLink(int startIndex, int endIndex, string[] codes)
        {
            var link = new Link(Links.Count, new[] { Points[startIndex], Points[endIndex] }, codes);
            Links.Add(link);
            return link;
        }
    }

    /// <summary>A subassembly point: offset and elevation from the assembly's baseline point.</summary>
    public class Point
    {
        readonly Subassembly subassembly;
        internal Point(Subassembly subassembly, int index, double offset, double elevation, string[] codes)
        {
            this.subassembly = subassembly;
            Index = index; Offset = offset; Elevation = elevation; Codes = codes;
        }

        public int Index { get; }
        public double Offset { get; }
        public double Elevation { get; }
        public string[] Codes { get; set; }
        public Point3d GetXYZ() => ((Assembly)subassembly.AssemblyId.GetObject(OpenMode.ForRead)).Location + new Vector3d(Offset, Elevation, 0);
        public override string ToString() => $"{Index}:{Offset},{Elevation} {string.Join(" ", Codes)}";
    }

    public class Link
    {
        internal Link(int index, Point[] points, string[] codes) { Index = index; Points = points; Codes = codes; }
        public int Index { get; }
        public Point[] Points { get; }
        public string[] Codes { get; set; }
        public override string ToString() => $"{Index}:{Points[0].Index}-{Points[1].Index} {string.Join(" ", Codes)}";
    }

    /// <summary>A straight alignment from its start point at an angle from the X axis; positive offsets lie to its right.</summary>
    public class Alignment : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public Alignment(Point2d start, double angle) { Start = start; Angle = angle; }
        public Point2d Start { get; }
        public double Angle { get; }

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            double cos = Math.Cos(Angle), sin = Math.Sin(Angle);
            easting = Start.X + station * cos + offset * sin;
            northing = Start.Y + station * sin - offset * cos;
        }
    }

    /// <summary>A profile through (station, elevation) points, straight between them.</summary>
    public class Profile : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public Profile(IEnumerable<Point2d> points) { Points = points.OrderBy(p => p.X).ToList(); }
        public List<Point2d> Points { get; }

        public double ElevationAt(double station)
        {
            int i = 1;
            while (i < Points.Count - 1 && station > Points[i].X) i++;
            Point2d a = Points[i - 1], b = Points[i];
            return a.Y + (b.Y - a.Y) * (station - a.X) / (b.X - a.X);
        }
    }

    /// <summary>A grid surface: elevations row by row from the origin, interpolated between the grid's points.</summary>
    public class Surface : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        readonly double[] elevations;

        public Surface(Point2d origin, double spacing, int columns, int rows, double[] elevations)
        {
            Origin = origin; Spacing = spacing; Columns = columns; Rows = rows;
            this.elevations = elevations;
        }

        public Point2d Origin { get; }
        public double Spacing { get; }
        public int Columns { get; }
        public int Rows { get; }

        public double FindElevationAtXY(double x, double y)
        {
            double u = (x - Origin.X) / Spacing, v = (y - Origin.Y) / Spacing;
            if (!(u >= 0 && v >= 0 && u <= Columns - 1 && v <= Rows - 1))
                throw new PointNotOnEntityException($"The point ({x},{y}) is not on the surface.");
            int i = Math.Min((int)u, Columns - 2), j = Math.Min((int)v, Rows - 2);
            double At(int column, int row) => elevations[row * Columns + column];
            double low = At(i, j) + (At(i + 1, j) - At(i, j)) * (u - i);
            double high = At(i, j + 1) + (At(i + 1, j + 1) - At(i, j + 1)) * (u - i);
            return low + (high - low) * (v - j);
        }
    }

    public class Corridor : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public Corridor(ObjectId alignmentId, ObjectId profileId, ObjectId assemblyId, double startStation, double endStation, double frequency)
        {
            var baseline = new Baseline { AlignmentId = alignmentId, ProfileId = profileId };
            baseline.BaselineRegions.Add(new BaselineRegion(assemblyId, startStation, endStation, frequency));
            Baselines.Add(baseline);
        }

        public List<Baseline> Baselines { get; } = new List<Baseline>();

        /// <summary>Applies each region's assembly anew at each of its stations.</summary>
        public void Rebuild()
        {
            foreach (var region in Baselines.SelectMany(b => b.BaselineRegions)) region.Rebuild();
        }
    }

    public class Baseline
    {
        public ObjectId AlignmentId { get; internal set; }
        public ObjectId ProfileId { get; internal set; }
        public List<BaselineRegion> BaselineRegions { get; } = new List<BaselineRegion>();
    }

    public class BaselineRegion
    {
        readonly double startStation, endStation, frequency;
        readonly SortedSet<double> addedStations = new SortedSet<double>();

        internal BaselineRegion(ObjectId assemblyId, double startStation, double endStation, double frequency)
        {
            AssemblyId = assemblyId;
            this.startStation = startStation; this.endStation = endStation; this.frequency = frequency;
        }

        public ObjectId AssemblyId { get; }
        public AppliedAssemblyCollection AppliedAssemblies { get; } = new AppliedAssemblyCollection();

        /// <summary>
        /// The description argument is ignored in this stub; Civil 3D records it with the added
        /// station.
        /// </summary>
        public void AddStation(double station, string description) => addedStations.Add(station);

        internal void Rebuild()
        {
            var stations = new SortedSet<double>(addedStations) { endStation };
            for (double station = startStation; station < endStation; station += frequency) stations.Add(station);
            var assembly = (Assembly)AssemblyId.GetObject(OpenMode.ForRead);
            var subassemblyIds = assembly.Groups.SelectMany(g => g.GetSubassemblyIds()).ToList();
            AppliedAssemblies.Clear();
            foreach (var station in stations.Where(s => s >= startStation && s <= endStation))
                AppliedAssemblies.Add(new AppliedAssembly(station, subassemblyIds));
        }
    }

    public class AppliedAssemblyCollection : List<AppliedAssembly>
    {
        public AppliedAssembly GetItemAt(double station) => this.First(a => Math.Abs(a.Station - station) < 1e-6);
    }

    public class AppliedAssembly
    {
        readonly List<AppliedSubassembly> appliedSubassemblies;

        internal AppliedAssembly(double station, List<ObjectId> subassemblyIds)
        {
            Station = station;
            appliedSubassemblies = subassemblyIds.Select(id => new AppliedSubassembly(station, id)).ToList();
        }

        public double Station { get; }
        public List<AppliedSubassembly> GetAppliedSubassemblies() => appliedSubassemblies;
    }

    /// <summary>A subassembly as applied at a station: its points and links, with the codes they had then.</summary>
    public class AppliedSubassembly
    {
        internal AppliedSubassembly(double station, ObjectId subassemblyId)
        {
            SubassemblyId = subassemblyId;
            var subassembly = (Subassembly)subassemblyId.GetObject(OpenMode.ForRead);
            Points = subassembly.Points.Select(p => new CalculatedPoint(new Point3d(station, p.Offset, p.Elevation), p.Codes)).ToList();
            Links = subassembly.Links.Select(l => new CalculatedLink(new[] { Points[l.Points[0].Index], Points[l.Points[1].Index] }, l.Codes)).ToList();
        }

        public ObjectId SubassemblyId { get; }
        public List<CalculatedPoint> Points { get; }
        public List<CalculatedLink> Links { get; }
    }

    public class CalculatedPoint
    {
        internal CalculatedPoint(Point3d stationOffsetElevation, IEnumerable<string> codes)
        {
            StationOffsetElevationToBaseline = stationOffsetElevation;
            CorridorCodes.AddRange(codes);
        }

        public Point3d StationOffsetElevationToBaseline { get; }
        public CorridorCodeCollection CorridorCodes { get; } = new CorridorCodeCollection();
    }

    public class CalculatedLink
    {
        internal CalculatedLink(CalculatedPoint[] points, IEnumerable<string> codes)
        {
            CalculatedPoints = points;
            CorridorCodes.AddRange(codes);
        }

        public CalculatedPoint[] CalculatedPoints { get; }
        public CorridorCodeCollection CorridorCodes { get; } = new CorridorCodeCollection();
    }

    public class CorridorCodeCollection : List<string> { }
}
