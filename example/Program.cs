// The example host: AutoCAD's part only. It loads WuKong.dll from its folder as NETLOAD does, then runs the
// commands typed (or piped in) line by line. Its own commands draw what a Civil 3D user would draw with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.OPM;
using Autodesk.Civil.DatabaseServices;

// The document is made the active one before the plug-in loads, so code that reaches it through
// DocumentManager.MdiActiveDocument gets this document and its editor.
var document = new Document();
Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
var ed = document.Editor;
// The current space stays open for the whole run: Created appends every new entity to it, LIST
// walks it, and entity prompts look up typed handles among its entities.
var space = (BlockTableRecord)document.Database.CurrentSpaceId.GetObject(OpenMode.ForWrite);

// WuKong.dll must sit beside the host's executable; LoadFrom throws if it is missing, before the
// command loop starts.
var plugin = System.Reflection.Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WuKong.dll"));
// Each concrete type implementing IExtensionApplication is built through its parameterless
// constructor and initialized before any command can run; Terminate is called on them in the same
// order once the loop ends.
var applications = plugin.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
    .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
applications.ForEach(a => a.Initialize());
// Commands are keyed by their upper-cased global name, so typing them is case-insensitive, and two
// methods sharing a name make ToDictionary throw. They are later invoked with no target and no
// arguments, so each must be static and parameterless.
var pluginCommands = plugin.GetTypes().SelectMany(t => t.GetMethods())
    .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
    .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName.ToUpperInvariant());

// AppendEntity gives the entity its id, which prints as its hexadecimal handle, the form the
// selection prompts expect back.
void Created(Entity entity) => ed.WriteMessage("\nCreated {0} {1}", entity.GetType().Name, space.AppendEntity(entity));
ObjectId Pick<T>(string what) => Select(what, typeof(T));
// Allowed types also accept their subclasses; Enter or the end of input yields ObjectId.Null,
// which callers must check.
ObjectId Select(string what, params Type[] types)
{
    var options = new PromptEntityOptions($"\nSelect {what} (handle): ");
    options.SetRejectMessage($"\nNot {what}.");
    foreach (var type in types) options.AddAllowedClass(type, false);
    return ed.GetEntity(options).ObjectId;
}
// A null id, or an object of another type, gives null.
T Open<T>(ObjectId id) where T : class => id.GetObject(OpenMode.ForWrite) as T;
// None of these three checks the prompt status: on Enter, Ask gets an empty string, and at end of
// input it gets null, while Number gives 0 and PointOf the origin for either.
string Ask(string message) => ed.GetString(message).StringResult;
double Number(string message) => ed.GetDouble(message).Value;
Point3d PointOf(string message) => ed.GetPoint(message).Value;
// Runs of spaces count as one separator, so "P  1" gives P and 1.
string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
// Any collection other than a string is joined by spaces, so a code list Top, ETW prints as "Top
// ETW"; a string, though enumerable, prints whole.
string Show(object value) => value is IEnumerable list && value is not string ? string.Join(" ", list.Cast<object>()) : $"{value}";

// Objects other than polylines and corridors list their public properties except those declared on
// DBObject itself, so a subclass's own values and Entity's colours show but not the handle or
// database.
string Describe(DBObject dbObject) => dbObject switch
{
    Polyline polyline => "vertices " + string.Join(" ", Enumerable.Range(0, polyline.NumberOfVertices).Select(i => polyline.GetPoint2dAt(i))) + $"; ColorIndex {polyline.ColorIndex}; Color {polyline.Color}",
    Corridor corridor => string.Concat(corridor.Baselines.SelectMany(b => b.BaselineRegions).SelectMany(r => r.AppliedAssemblies).Select(a =>
        $"\n  station {a.Station}:" + string.Concat(a.GetAppliedSubassemblies().Select(s => $"\n    subassembly {s.SubassemblyId}: points "
            + string.Join(" | ", s.Points.Select(p => Show(p.CorridorCodes))) + "; links " + string.Join(" | ", s.Links.Select(l => Show(l.CorridorCodes))))))),
    _ => string.Join("; ", dbObject.GetType().GetProperties().Where(p => p.DeclaringType != typeof(DBObject)).Select(p => $"{p.Name} {Show(p.GetValue(dbObject))}")),
};

// Consulted only when no plug-in command has the same name.
var hostCommands = new Dictionary<string, Action>
{
    ["ASSEMBLY"] = () => Created(new Autodesk.Civil.DatabaseServices.Assembly(PointOf("\nAssembly location: "))),
    ["SUBASSEMBLY"] = () =>
    {
        var assemblyId = Pick<Autodesk.Civil.DatabaseServices.Assembly>("an assembly");
        if (assemblyId.IsNull) return;
        var subassembly = new Subassembly();
        // Each line is an offset,elevation pair then optional codes: -3.5,0.02 ETW gives a point
        // at offset -3.5 and elevation 0.02 with code ETW. Points are numbered 0, 1, ... in the
        // order typed, and an empty line or end of input ends the list.
        for (string line; !string.IsNullOrEmpty(line = Ask("\nPoint (offset,elevation code...), Enter to end: "));)
        {
            // A malformed number throws here, which the command loop reports, abandoning the
            // command before anything is created.
            var at = Words(line)[0].Split(',').Select(double.Parse).ToArray();
            subassembly.AddPoint(at[0], at[1], Words(line).Skip(1).ToArray());
        }
        for (string line; !string.IsNullOrEmpty(line = Ask("\nLink (i,j code...), Enter to end: "));)
        {
            // The pair gives the indices of the two end points as numbered above, so 0,1 Top joins
            // the first two points; an index not yet typed throws.
            var ends = Words(line)[0].Split(',').Select(int.Parse).ToArray();
            subassembly.AddLink(ends[0], ends[1], Words(line).Skip(1).ToArray());
        }
        // The subassembly is appended first because it has no ObjectId until it is in the
        // database, and the assembly stores that id.
        Created(subassembly);
        Open<Autodesk.Civil.DatabaseServices.Assembly>(assemblyId).AddSubassembly(subassembly.ObjectId);
    },
    ["CODES"] = () =>
    {
        var subassembly = Open<Subassembly>(Pick<Subassembly>("a subassembly"));
        // Any first word other than L selects a point; the index is zero-based.
        var which = Words(Ask("\nPoint or link and its index (P 1 or L 0): ").ToUpperInvariant());
        var codes = Words(Ask("\nNew codes: "));
        // Only the subassembly changes: a corridor keeps the codes it copied at its last Rebuild
        // until it is rebuilt.
        if (which[0] == "L") subassembly.Links[int.Parse(which[1])].Codes = codes;
        else subassembly.Points[int.Parse(which[1])].Codes = codes;
    },
    ["ALIGNMENT"] = () =>
    {
        var start = PointOf("\nStart point: ");
        // Degrees become radians, so 90 points the alignment north, up the Y axis.
        Created(new Alignment(new Point2d(start.X, start.Y), Number("\nBearing (degrees counterclockwise from east): ") * Math.PI / 180));
    },
    ["PROFILE"] = () =>
    {
        var points = new List<Point2d>();
        // Each point is read as station,elevation; Enter or end of input, which GetPoint returns
        // as a non-OK status, ends the list.
        for (PromptPointResult point; (point = ed.GetPoint("\nStation,elevation, Enter to end: ")).Status == PromptStatus.OK;)
            points.Add(new Point2d(point.Value.X, point.Value.Y));
        Created(new Profile(points));
    },
    ["SURFACE"] = () =>
    {
        var origin = PointOf("\nGrid origin: ");
        // Columns and rows are read as numbers and truncated by the cast below, so 3.9 columns
        // becomes 3.
        double spacing = Number("\nSpacing: "), columns = Number("\nColumns: "), rows = Number("\nRows: ");
        // Expected are columns × rows values, row-major: with 3 columns, the value at column 1,
        // row 2 is the eighth one, index 2·3+1 = 7.
        var elevations = Words(Ask("\nElevations, row by row from the origin: ")).Select(double.Parse).ToArray();
        Created(new Autodesk.Civil.DatabaseServices.Surface(new Point2d(origin.X, origin.Y), spacing, (int)columns, (int)rows, elevations));
    },
    ["CORRIDOR"] = () =>
    {
        ObjectId alignmentId = Pick<Alignment>("an alignment"), profileId = Pick<Profile>("a profile"), assemblyId = Pick<Autodesk.Civil.DatabaseServices.Assembly>("an assembly");
        var corridor = new Corridor(alignmentId, profileId, assemblyId, Number("\nStart station: "), Number("\nEnd station: "), Number("\nFrequency: "));
        Created(corridor);
        // Rebuild fills the applied assemblies that LIST shows; without it the corridor lists no
        // stations.
        corridor.Rebuild();
    },
    ["LIST"] = () =>
    {
        // Entities appear in the order they were appended.
        foreach (ObjectId id in space) ed.WriteMessage($"\n{id} {id.GetObject(OpenMode.ForRead).GetType().Name}: {Describe(id.GetObject(OpenMode.ForRead))}");
    },
    ["PROPERTIES"] = () =>
    {
        var id = Select("an entity");
        if (id.IsNull) return;
        // The picked entity becomes the implied selection before its properties are read, since
        // the property calls below pass no object id.
        ed.SetImpliedSelection(new[] { id });
        var manager = (IPropertyManager2)xOPM.xGET_OPMPROPERTY_MANAGER(RXClass.GetClass(id.GetObject(OpenMode.ForRead).GetType()));
        var properties = manager.Properties.Cast<IDynamicProperty2>().ToList();
        // The list is numbered from 1 for display.
        for (int i = 0; i < properties.Count; i++)
        {
            object value = null;
            properties[i].GetDisplayName(out var name);
            properties[i].GetCurrentValueData(null, ref value);
            ed.WriteMessage($"\n{i + 1}. {name}: {value}");
        }
        var choice = ed.GetDouble("\nNumber of the property to set, Enter for none: ");
        // The number typed is 1-based, so 1 sets the first property listed; a number out of range
        // throws and is reported by the loop. Only numeric values can be entered.
        if (choice.Status == PromptStatus.OK) properties[(int)choice.Value - 1].SetCurrentValueData(null, Number("\nNew value: "));
    },
};

// Ends at end of input or on QUIT, in any letter case.
while (true)
{
    var input = ed.GetString("\nCommand: ");
    if (input.Status != PromptStatus.OK) break;
    var name = input.StringResult.ToUpperInvariant();
    if (name == "QUIT") break;
    try
    {
        // Plug-in commands win over host commands of the same name; a blank line does nothing.
        if (pluginCommands.TryGetValue(name, out var command)) command.Invoke(null, null);
        else if (hostCommands.TryGetValue(name, out var action)) action();
        else if (name != "") ed.WriteMessage($"\nUnknown command \"{name}\".");
    }
    catch (System.Exception e)
    {
        // Exceptions thrown inside a plug-in command arrive wrapped in TargetInvocationException
        // by reflection, so the inner one is reported instead.
        e = e is TargetInvocationException ? e.InnerException : e;
        ed.WriteMessage($"\n{e.GetType().Name}: {e.Message}");
    }
}
applications.ForEach(a => a.Terminate());
ed.WriteMessage("\n");
