/*
 * xUnit tests run the plug-in's commands on a drawing built in memory, where the editor answers
 * each prompt from scripted lines, and compare the resulting labels and entities as text. Objects
 * receive handles in the order they are appended, and scripted answers pick objects by handle. The
 * append order in Drawing and OtherAssembly therefore fixes every number in the answers and
 * asserts. Each Drawing call becomes the active document, which the commands and palette
 * properties read, and WithProperties loads the plug-in only for the test it wraps.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssemblyLabeling;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.OPM;
using Autodesk.Civil.DatabaseServices;
using WuKong;
using WuKongMgd;
using Xunit;

public class CommandTests
{
    // The reference drawing: assembly 2 at (100,50) with subassemblies R (3) and L (4), alignment 5, profile 6,
    // surface 7 and corridor 8, from station 0 to 200 every 20. The editor answers from the given lines.
    static Document Drawing(string answers)
    {
        // Each prompt consumes the next answer line; command output is discarded.
        var document = new Document(new StringReader(answers), TextWriter.Null);
        // Commands and the palette properties look up the active document, so this makes them act
        // on the new drawing.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
        var assembly = new Autodesk.Civil.DatabaseServices.Assembly(new Point3d(100, 50, 0));
        Append(document, assembly);
        // Side 1 builds the right subassembly with ETW at +3.5, side -1 the left at -3.5; each is
        // appended before being added, which gives them handles 3 and 4.
        foreach (var side in new[] { 1, -1 })
            assembly.AddSubassembly(Append(document, Subassembly((0, 0, "Crown"), (3.5 * side, -0.07, "ETW"))));
        var alignment = Append(document, new Alignment(new Point2d(1000, 2000), 0));
        var profile = Append(document, new Profile(new[] { new Point2d(0, 100), new Point2d(200, 110) }));
        Append(document, new Autodesk.Civil.DatabaseServices.Surface(new Point2d(900, 1900), 100, 4, 3, new double[] { 90, 90, 90, 90, 100, 100, 100, 100, 110, 110, 110, 110 }));
        // Stations 0 to 200 every 20 give applied assemblies at 0, 20, 40 and so on; index 2 is
        // station 40, the one the scripted answers use.
        var corridor = new Corridor(alignment, profile, assembly.ObjectId, 0, 200, 20);
        Append(document, corridor);
        // Rebuild computes the calculated points and codes the tests read.
        corridor.Rebuild();
        return document;
    }

    static Subassembly Subassembly(params (double offset, double elevation, string code)[] points)
    {
        var subassembly = new Subassembly();
        foreach (var point in points) subassembly.AddPoint(point.offset, point.elevation, new[] { point.code });
        // Links join consecutive points, each coded Top and Pave.
        for (int i = 1; i < points.Length; i++) subassembly.AddLink(i - 1, i, new[] { "Top", "Pave" });
        return subassembly;
    }

    // A second assembly (9) at the origin, with one subassembly (A).
    static void OtherAssembly(Document document)
    {
        var other = new Autodesk.Civil.DatabaseServices.Assembly(new Point3d(0, 0, 0));
        Append(document, other);
        other.AddSubassembly(Append(document, Subassembly((0, 0, "Crown"), (2, 0, "ETW"))));
    }

    /// <summary>
    /// Returns the new id; its handle follows from how many objects were appended before.
    /// </summary>
    static ObjectId Append(Document document, Entity entity) =>
        ((BlockTableRecord)document.Database.CurrentSpaceId.GetObject(OpenMode.ForWrite)).AppendEntity(entity);

    static List<T> All<T>(Document document) =>
        ((BlockTableRecord)document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToList();

    /// <summary>
    /// One line per label: subassembly, position, direction, codes, colour index, type, point or
    /// link, and height.
    /// </summary>
    static string[] Describe(IEnumerable<MgCTGCodeLabel> labels) => labels.Select(l =>
        $"{l.SubassemblyId} {l.Position} {l.Direction} {string.Join(" ", l.Codes)} {l.ColorIndex} {l.LabelType} {l.IsPointLabel} {l.LabelHeight}").ToArray();

    /// <summary>
    /// Subassembly 0 is the right one, added first; AppliedAssemblies[2] is station 40.
    /// </summary>
    static CalculatedPoint Calculated(Document document, int subassembly, int point) =>
        All<Corridor>(document)[0].Baselines[0].BaselineRegions[0].AppliedAssemblies[2].GetAppliedSubassemblies()[subassembly].Points[point];

    [Fact]
    public void PointLabelsMarkEachCodedPointInItsSubassemblysColour()
    {
        // The answer 2 is the assembly's handle.
        var document = Drawing("2\n");
        Commands.CTGAddAssemblyPointLabel();
        // Colour index 1 goes to the first subassembly and 2 to the second; ETW stands at the
        // assembly origin plus its offset and elevation, (100+3.5, 50-0.07).
        Assert.Equal(new[] {
            "3 (100,50,0) (0,1,0) Crown 1 Assembly True 0", "3 (103.5,49.93,0) (0,1,0) ETW 1 Assembly True 0",
            "4 (100,50,0) (0,1,0) Crown 2 Assembly True 0", "4 (96.5,49.93,0) (0,1,0) ETW 2 Assembly True 0" }, Describe(All<MgCTGCodeLabel>(document)));
    }

    [Fact]
    public void LinkLabelsMarkEachCodedLinkAtItsMiddleAlongIt()
    {
        var document = Drawing("2\n");
        Commands.CTGAddAssemblyLinkLabel();
        // The left link runs from the crown out to -3.5, so its direction points the other way
        // along X.
        Assert.Equal(new[] {
            "3 (101.75,49.965,0) (0.9998,-0.02,0) Top Pave 1 Assembly False 0",
            "4 (98.25,49.965,0) (-0.9998,-0.02,0) Top Pave 2 Assembly False 0" }, Describe(All<MgCTGCodeLabel>(document)));
    }

    [Fact]
    public void RerunReplacesOnlyTheLabelsOfItsOwnKindAndAssembly()
    {
        // The first point run labels the other assembly (handle 9); the next three use the
        // reference assembly.
        var document = Drawing("9\n2\n2\n2\n");
        OtherAssembly(document);
        Commands.CTGAddAssemblyPointLabel();
        Commands.CTGAddAssemblyPointLabel();
        Commands.CTGAddAssemblyLinkLabel();
        Commands.CTGAddAssemblyPointLabel();
        var labels = All<MgCTGCodeLabel>(document);
        // Handle A is the other assembly's subassembly: its two point labels survive the later
        // runs on assembly 2.
        Assert.Equal(2, labels.Count(l => l.SubassemblyId.Handle.Value == 0xA));
        // Handles 3 and 4 are the reference subassemblies: two point runs leave four point labels,
        // not eight, and the link run adds two without removing them.
        Assert.Equal(4, labels.Count(l => l.SubassemblyId.Handle.Value < 5 && l.IsPointLabel));
        Assert.Equal(2, labels.Count(l => l.SubassemblyId.Handle.Value < 5 && !l.IsPointLabel));
    }

    [Fact]
    public void ApplyingTheMappingWritesTheSubassemblysCodesOntoTheCorridor()
    {
        var document = Drawing("8\n");
        var right = All<Subassembly>(document)[0];
        // Right subassembly: ETW becomes EOP and the first link's codes become Top Base; the left
        // crown point loses its codes.
        right.Points[1].Codes = new[] { "EOP" };
        right.Links[0].Codes = new[] { "Top", "Base" };
        All<Subassembly>(document)[1].Points[0].Codes = new string[0];
        // Before the command the corridor still carries the original code.
        Assert.Equal(new[] { "ETW" }, Calculated(document, 0, 1).CorridorCodes);
        Commands.CTGApplyMappingToCorridor();
        // The check covers every station, not just station 40.
        foreach (var applied in All<Corridor>(document)[0].Baselines[0].BaselineRegions[0].AppliedAssemblies)
            Assert.Equal(new[] { "Crown EOP / Top Base", "Crown ETW / Top Pave" }, applied.GetAppliedSubassemblies().Select(s =>
                string.Join(" ", s.Points.SelectMany(p => p.CorridorCodes)) + " / " + string.Join(" ", s.Links.SelectMany(l => l.CorridorCodes))));
    }

    [Fact]
    public void CorridorLabelsStandAtEachCodedPointOfTheStationWithTheLengthOfTheirEdgeLink()
    {
        var document = Drawing("8\n40\n");
        Commands.CTGDrawCorridorLabel();
        // Station 40 on an alignment from (1000,2000) at angle 0 lies at (1040,2000), and the
        // profile rising from 100 to 110 over 200 gives 102 there. The right ETW at offset 3.5
        // lands at y 1996.5 and elevation 102-0.07 = 101.93, with height 3.5, the length of its
        // link.
        Assert.Equal(new[] {
            "Null (1040,2000,102) (0,-1,0) Crown 6 Alignment True 0", "Null (1040,1996.5,101.93) (0,-1,0) ETW 6 Alignment True 3.5",
            "Null (1040,2000,102) (0,-1,0) Crown 6 Alignment True 0", "Null (1040,2003.5,101.93) (0,-1,0) ETW 6 Alignment True 3.5" }, Describe(All<MgCTGCodeLabel>(document)));
    }

    [Fact]
    public void CorridorSectionDrawsTheGroundTheLinksAndTheLabelsAroundThePickedPoint()
    {
        // Answers: corridor 8, station 40, surface 7, then the picked point 500,500.
        var document = Drawing("8\n40\n7\n500,500\n");
        Commands.CTGDrawCorridorSection();
        var line = All<Line>(document);
        // The first line joins the alignment point at station 40, flattened to Z 0, to the picked
        // point, in colour 2.
        Assert.Equal("(1040,2000,0) (500,500,0) 2", $"{line[0].StartPoint} {line[0].EndPoint} {line[0].ColorIndex}");
        // Section coordinates are the picked point plus offset and elevation relative to the
        // crown: (500+3.5, 500-0.07).
        Assert.Equal(new[] { "(503.5,499.93,0) 255,255,255", "(496.5,499.93,0) 255,255,255" }, line.Skip(1).Select(l => $"{l.EndPoint} {l.Color}"));
        var ground = All<Polyline>(document).Single();
        // Ground is sampled at whole offsets; at x 503 the expected 497.7 is 500 plus the ground
        // elevation 99.7 there minus the crown elevation 102.
        Assert.Equal("(496,498.4) (497,498.3) (498,498.2) (499,498.1) (500,498) (501,497.9) (502,497.8) (503,497.7) 0,255,0",
            string.Join(" ", Enumerable.Range(0, ground.NumberOfVertices).Select(ground.GetPoint2dAt)) + " " + ground.Color);
        var circle = All<Circle>(document).Single();
        Assert.Equal("(500,500,0) 0.05 1", $"{circle.Center} {circle.Radius} {circle.ColorIndex}");
        var text = All<DBText>(document).Single();
        // Station 40 prints as K0+040.000 through the string table formats.
        Assert.Equal("K0+040.000 (500,500,0) 7", $"{text.TextString} {text.Position} {text.ColorIndex}");
        Assert.Equal(new[] {
            "Null (500,500,0) (1,0,0) Crown 6 Profile True 0", "Null (503.5,499.93,0) (1,0,0) ETW 6 Profile True 3.5",
            "Null (500,500,0) (1,0,0) Crown 6 Profile True 0", "Null (496.5,499.93,0) (1,0,0) ETW 6 Profile True 3.5" }, Describe(All<MgCTGCodeLabel>(document)));
    }

    [Fact]
    public void SectionSkipsTheSamplesOutsideTheSurfaceAndDrawsTheRest()
    {
        var document = Drawing("8\n40\n9\n500,500\n");
        // This surface, handle 9, covers only part of the section, so the ground keeps just the
        // samples from x 497 to 501 instead of failing on the rest.
        Append(document, new Autodesk.Civil.DatabaseServices.Surface(new Point2d(1036, 1999), 4, 3, 2, new double[] { 100, 100, 100, 100, 100, 100 }));
        Commands.CTGDrawCorridorSection();
        var ground = All<Polyline>(document).Single();
        Assert.Equal("(497,498) (498,498) (499,498) (500,498) (501,498)", string.Join(" ", Enumerable.Range(0, ground.NumberOfVertices).Select(ground.GetPoint2dAt)));
        // All four labels are still drawn.
        Assert.Equal(4, All<MgCTGCodeLabel>(document).Count);
    }

    [Fact]
    public void PointMatcherFindsTheNearestPointAndLinkWhenTheCorridorDiffersALittle()
    {
        var document = Drawing("");
        // Points in reverse order and slightly moved, so the crown is index 1 here.
        var moved = Subassembly((3.45, -0.06, "ETW"), (0.02, 0, "Crown"));
        var matcher = new PointMatcher(Append(document, moved));
        // The corridor crown at offset 0 is 0.02 from index 1 and about 3.45 from index 0.
        Assert.Equal(1, matcher.FindBestPoint(Calculated(document, 0, 0)));
        Assert.Equal(0, matcher.FindBestPoint(Calculated(document, 0, 1)));
        // The link runs from point 1 to 0, crown to ETW, the same way as the corridor's link, so
        // the in-order distances are small.
        moved.AddLink(1, 0, new string[0]);
        var link = All<Corridor>(document)[0].Baselines[0].BaselineRegions[0].AppliedAssemblies[2].GetAppliedSubassemblies()[0].Links[0];
        Assert.Equal(1, new PointMatcher(moved.ObjectId).FindBestLink(link));
    }

    // Loads the plug-in as AutoCAD does, runs the test with its properties of CTGCodeLabel by name, then unloads it.
    static void WithProperties(System.Action<Dictionary<string, IDynamicProperty2>> test)
    {
        var application = new PluginApp();
        // Initialize registers the properties; Terminate runs in finally so a failing test still
        // removes them from the per-class manager the other tests share.
        application.Initialize();
        try
        {
            var manager = (IPropertyManager2)xOPM.xGET_OPMPROPERTY_MANAGER((RXClass)SystemObjects.ClassDictionary.At("CTGCodeLabel"));
            // Keyed by display name; two properties with one name would make ToDictionary throw.
            test(manager.Properties.Cast<IDynamicProperty2>().ToDictionary(p => { p.GetDisplayName(out var name); return name; }));
        }
        finally { application.Terminate(); }
    }

    // The reference drawing and the other assembly, with labels of each type, then the value set through the property with the label picked first.
    static List<MgCTGCodeLabel> Set(string property, double value, System.Func<List<MgCTGCodeLabel>, MgCTGCodeLabel> pick)
    {
        // Answers in order: point labels on assembly 2, then on 9, link labels on 2, corridor
        // labels on 8 at 40, and a section on 8 at 40 over surface 7 at 500,500.
        var document = Drawing("2\n9\n2\n8\n40\n8\n40\n7\n500,500\n");
        OtherAssembly(document);
        Commands.CTGAddAssemblyPointLabel();
        Commands.CTGAddAssemblyPointLabel();
        Commands.CTGAddAssemblyLinkLabel();
        Commands.CTGDrawCorridorLabel();
        Commands.CTGDrawCorridorSection();
        var labels = All<MgCTGCodeLabel>(document);
        WithProperties(properties =>
        {
            // The implied selection is what SelectImplied reads inside the property.
            document.Editor.SetImpliedSelection(new[] { pick(labels).ObjectId });
            properties[property].SetCurrentValueData(null, value);
        });
        return labels;
    }

    [Fact]
    public void LoadingThePluginAddsItsThreePropertiesToTheLabelClassAndUnloadingRemovesThem()
    {
        WithProperties(properties => Assert.Equal(new[] { "Label Font Size", "Label Offset X", "Label Offset Y" }, properties.Keys));
        var manager = (IPropertyManager2)xOPM.xGET_OPMPROPERTY_MANAGER((RXClass)SystemObjects.ClassDictionary.At("CTGCodeLabel"));
        // The manager outlives the plug-in, so this shows Terminate removed all three.
        Assert.Empty(manager.Properties);
    }

    [Fact]
    public void FontSizeGoesToEveryLabelOfTheSameTypeAndAssembly()
    {
        var labels = Set("Label Font Size", 2.5, l => l.First());
        // The first label is a point label of the reference assembly; font size reaches all its
        // Assembly labels, point and link alike, and the rest keep 1.
        Assert.All(labels, l => Assert.Equal(l.LabelType == LabelType.Assembly && l.SubassemblyId.Handle.Value < 5 ? 2.5 : 1, l.FontSize));
        labels = Set("Label Font Size", 3, l => l.Last());
        // The last label is a Profile label from the section, with no subassembly, so every
        // Profile label changes.
        Assert.All(labels, l => Assert.Equal(l.LabelType == LabelType.Profile ? 3 : 1, l.FontSize));
        WithProperties(properties =>
        {
            object value = null;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(new[] { labels[0].ObjectId, labels[1].ObjectId });
            properties["Label Font Size"].GetCurrentValueData(null, ref value);
            // With two labels selected no value is returned.
            Assert.Null(value);
        });
    }

    [Fact]
    public void OffsetXGoesToEveryLabelOfTheSameKindAndAssemblyOrType()
    {
        var labels = Set("Label Offset X", 0.5, l => l.First());
        // Unlike font size, offset X stays with point labels: the reference assembly's link labels
        // keep 0.
        Assert.All(labels, l => Assert.Equal(l.LabelType == LabelType.Assembly && l.IsPointLabel && l.SubassemblyId.Handle.Value < 5 ? 0.5 : 0, l.OffsetX));
        labels = Set("Label Offset X", 0.5, l => l.Last());
        Assert.All(labels, l => Assert.Equal(l.LabelType == LabelType.Profile ? 0.5 : 0, l.OffsetX));
    }

    [Fact]
    public void OffsetYGoesToEveryLabelOfTheSameKindAndAssemblyOrType()
    {
        var labels = Set("Label Offset Y", 0.5, l => l.First());
        // Offset Y follows the same rules as offset X.
        Assert.All(labels, l => Assert.Equal(l.LabelType == LabelType.Assembly && l.IsPointLabel && l.SubassemblyId.Handle.Value < 5 ? 0.5 : 0, l.OffsetY));
        labels = Set("Label Offset Y", 0.5, l => l.Last());
        Assert.All(labels, l => Assert.Equal(l.LabelType == LabelType.Profile ? 0.5 : 0, l.OffsetY));
    }
}
