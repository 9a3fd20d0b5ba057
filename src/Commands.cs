/*
 * Five AutoCAD commands for code labels on Civil 3D assemblies and corridors. The two assembly
 * commands select an assembly, erase the labels AssemblyLabelFinder already finds for it, and
 * append one MgCTGCodeLabel per coded subassembly point or link, colored per subassembly by a
 * ColorCycler. CTGApplyMappingToCorridor walks a corridor down to each applied subassembly and,
 * inside one transaction, replaces the corridor codes of matched calculated points and links with
 * the codes SubassemblyReader returns. The last two commands share a selection helper and a
 * CorridorSectionBuilder at one station: one places labels in plan across the alignment, the other
 * draws a 2D section with ground line, links and labels at a picked point.
 */
using Torvobex.ProAcad.Common;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;
using System.Linq;
using WuKongMgd;
using Torvobex.ProAcad.Database;
using Torvobex.ProAcad.Geometry;
using System;
using Torvobex.ProAcad.LINQ;
using AssemblyLabeling;
using Strings;

namespace WuKong
{
    public class Commands
    {
        /// <summary>
        /// Rebuilds point labels for one assembly. Running it again replaces the labels rather than
        /// duplicating them, because the old ones are erased first.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTGAddAssemblyPointLabel")]
        public static void CTGAddAssemblyPointLabel()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            // A null id means nothing usable was selected, and the command ends without changes.
            ObjectId assemblyId = ed.SelectEntity<Assembly>(StringTable.GetAssemblyPrompt(), StringTable.GetAssemblyRejectMessage());
            if (assemblyId.IsNull) return;
            AssemblyLabelFinder labelFinder = new AssemblyLabelFinder(assemblyId);
            var oldEntityIdList = labelFinder.GetPointLabels();
            // Old point labels are erased before new ones are made, so only the labels from this
            // run remain.
            Utils.Erase<Autodesk.AutoCAD.DatabaseServices.Entity>(oldEntityIdList);

            var markTypeList = labelFinder.GetSubassemblyPoints();

            // NextColor is called once per subassembly entry, so every label of one subassembly
            // shares a color and neighbouring subassemblies differ.
            ColorCycler colorCycler = new ColorCycler();
            foreach (var markTypeEntry in markTypeList)
            {
                ObjectId subassemblyId = markTypeEntry.Key;
                ColorIndex layerColorIndex = colorCycler.NextColor();
                foreach (var markTypeEntity in markTypeEntry.Value)
                {
                    // Points without codes get no label.
                    if (markTypeEntity.Codes.Count == 0) continue;
                    // The final true marks this as a point label; the link command passes false to
                    // the same constructor.
                    MgCTGCodeLabel label = new MgCTGCodeLabel(subassemblyId, markTypeEntity.Position, markTypeEntity.Direction, markTypeEntity.Codes, layerColorIndex, true);
                    assemblyId.Database.AppendEntity(label);
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the point command, but finds and erases line labels and reads
        /// subassembly links instead of points.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTGAddAssemblyLinkLabel")]
        public static void CTGAddAssemblyLinkLabel()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            ObjectId assemblyId = ed.SelectEntity<Assembly>(StringTable.GetAssemblyPrompt(), StringTable.GetAssemblyRejectMessage());
            if (assemblyId.IsNull) return;
            AssemblyLabelFinder labelFinder = new AssemblyLabelFinder(assemblyId);
            var oldEntityIdList = labelFinder.GetLineLabels();
            Utils.Erase<Autodesk.AutoCAD.DatabaseServices.Entity>(oldEntityIdList);

            var markTypeList = labelFinder.GetSubassemblyLinks();

            ColorCycler colorCycler = new ColorCycler();
            foreach (var markTypeEntry in markTypeList)
            {
                ObjectId subassemblyId = markTypeEntry.Key;
                ColorIndex layerColorIndex = colorCycler.NextColor();
                foreach (var markTypeEntity in markTypeEntry.Value)
                {
                    if (markTypeEntity.Codes.Count == 0) continue;
                    // Passing false selects the link form of the label, where the point command
                    // passes true.
                    MgCTGCodeLabel label = new MgCTGCodeLabel(subassemblyId, markTypeEntity.Position, markTypeEntity.Direction, markTypeEntity.Codes, layerColorIndex, false);
                    assemblyId.Database.AppendEntity(label);
                }
            }
        }

        /// <summary>
        /// Writes the code lists defined on each subassembly into the corridor's calculated points
        /// and links.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTGApplyMappingToCorridor")]
        public static void CTGApplyMappingToCorridor()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            //选择走廊
            ObjectId corridorId = ed.SelectEntity<Corridor>(StringTable.GetCorridorPrompt(),
                                StringTable.GetCorridorRejectMessage());

            if (corridorId.IsNull) return;

            using (Transaction transaction = corridorId.Database.TransactionManager.StartTransaction())
            {
                // 1、遍历走廊中所有相关的对象    
                Corridor corridor = transaction.GetObject(corridorId, OpenMode.ForWrite) as Corridor;
                foreach (Baseline baseline in corridor.Baselines)
                {
                    foreach (BaselineRegion region in baseline.BaselineRegions)
                    {
                        ObjectId assemblyId = region.AssemblyId;
                        foreach (AppliedAssembly appliedAssembly in region.AppliedAssemblies)
                        {
                            foreach (AppliedSubassembly appliedSubassembly in appliedAssembly.GetAppliedSubassemblies())
                            {
                                ObjectId subassemblyId = appliedSubassembly.SubassemblyId;
                                // The matcher ties each calculated point or link of this applied
                                // subassembly back to an id in the subassembly, and that id is the
                                // key of the code maps read below.
                                PointMatcher pointMatcher = new PointMatcher(subassemblyId);
                                SubassemblyReader subassemblyReader = new SubassemblyReader(subassemblyId);
                                // Both maps are read once per applied subassembly and reused for
                                // all of its points and links.
                                var pointCodeMap = subassemblyReader.GetPointLabelCodes();
                                var linkCodeMap = subassemblyReader.GetLinkLabelCodes();
                                foreach (CalculatedPoint point in appliedSubassembly.Points)
                                {
                                    var pointId = pointMatcher.FindBestPoint(point);
                                    // Corridor codes are touched only when the matched id has a
                                    // non-empty code list; otherwise the point keeps its existing
                                    // codes.
                                    if (pointCodeMap.Keys.Contains(pointId) && pointCodeMap[pointId].Count > 0)
                                    {
                                        List<string> codeList = pointCodeMap[pointId];
                                        var corridorCodeCollection = point.CorridorCodes;
                                        // Clearing first makes the mapped list replace the codes
                                        // instead of being appended to them; e.g. existing codes X
                                        // and Y with a mapped list of A become just A.
                                        corridorCodeCollection.Clear();
                                        foreach (var code in codeList)
                                        {
                                            corridorCodeCollection.Add(code);
                                        }
                                    }
                                }
                                foreach (CalculatedLink link in appliedSubassembly.Links)
                                {
                                    // Links follow the same rule as points: their codes are
                                    // replaced only when the matched link id maps to a non-empty
                                    // code list.
                                    var linkId = pointMatcher.FindBestLink(link);
                                    if (linkCodeMap.Keys.Contains(linkId) && linkCodeMap[linkId].Count > 0)
                                    {
                                        List<string> codeList = linkCodeMap[linkId];
                                        var corridorCodeCollection = link.CorridorCodes;
                                        corridorCodeCollection.Clear();
                                        foreach (var code in codeList)
                                        {
                                            corridorCodeCollection.Add(code);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The corridor was opened for write; without this commit every code change made
                // above is discarded when the transaction is disposed.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Places magenta code labels in plan at a selected station, each at its section offset and
        /// elevation across the corridor.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTGDrawCorridorLabel")]
        public static void CTGDrawCorridorLabel()
        {
            ObjectId corridorId = ObjectId.Null;
            ObjectId alignmentId = ObjectId.Null;
            double station = 0;
            // The helper fills corridor, alignment and station; a false return ends the command.
            if (!Utils.SelectCorridorAndGetAlignmentAndStation(ref corridorId, ref alignmentId, ref station)) return;
            CorridorSectionBuilder sectionBuilder = new CorridorSectionBuilder(corridorId, station);
            // The builder supplies the section points and links at the station. Their offsets and
            // elevations are relative values that are turned into world positions below.
            SubassemblyCollection markList = sectionBuilder.Build();
            Point3d pointOnCenterLine = Point3d.Origin;
            Vector3d referenceVector = Vector3d.XAxis;
            using (var transaction = corridorId.Database.TransactionManager.StartTransaction())
            {
                Corridor currentCorridor = transaction.GetObject(corridorId, OpenMode.ForWrite) as Corridor;
                // Only the first baseline's profile and alignment are used to find the centreline
                // point and its elevation.
                var baseline = currentCorridor.Baselines[0];
                Profile profile = baseline.ProfileId.GetObject(OpenMode.ForRead) as Profile;
                double elevation = profile.ElevationAt(station);

                Alignment alignment = baseline.AlignmentId.GetObject(OpenMode.ForRead) as Alignment;
                double pointX = 0;
                double pointY = 0;
                // PointLocation converts a station and offset into plan coordinates; offset 0
                // gives the centreline point.
                alignment.PointLocation(station, 0, ref pointX, ref pointY);
                pointOnCenterLine = new Point3d(pointX, pointY, elevation);

                double pointOnShiftedLineX = 0;
                double pointOnShiftedLineY = 0;
                // A second point 10 units off the centreline at the same station gives the cross
                // direction. After normalisation the 10 only fixes the sign, toward positive
                // offsets.
                alignment.PointLocation(station, 10, ref pointOnShiftedLineX, ref pointOnShiftedLineY);
                // For example, centre (100,200) and shifted point (100,210) give the reference
                // vector (0,1,0).
                referenceVector = (new Point3d(pointOnShiftedLineX, pointOnShiftedLineY, elevation) - pointOnCenterLine).GetNormal();

                transaction.Commit();
            }
            foreach (CorridorPoint markPoint in markList.Points)
            {
                if (markPoint.Codes.Count == 0) continue;
                // World position is the centre point (already at profile elevation), plus the
                // offset along the cross direction, plus the point's elevation as a vertical rise;
                // e.g. offset 3 and elevation -0.2 with vector (0,1,0) move the centre by
                // (0,3,-0.2).
                Point3d basePoint = pointOnCenterLine + referenceVector * markPoint.Offset + Vector3d.ZAxis * markPoint.Elevation;
                // Collects every link that starts or ends at this point, compared with a tolerance
                // through FuzzyEqual.
                List<CorridorLink> markLinkList = markList.Links.Where(l => (Utils.FuzzyEqual(markPoint.Offset, l.EndOffset) && Utils.FuzzyEqual(markPoint.Elevation, l.EndElevation)) || (Utils.FuzzyEqual(markPoint.Offset, l.StartOffset) && Utils.FuzzyEqual(markPoint.Elevation, l.StartElevation))).ToList();
                List<CorridorLink> markLinkListWithASCOrder = new List<CorridorLink>();
                // Links are rewritten so StartOffset is never greater than EndOffset, which lets
                // the height query below look at only one end.
                for (int i = 0; i < markLinkList.Count; i++)
                {
                    CorridorLink markLink = markLinkList[i];
                    if (markLink.StartOffset > markLink.EndOffset)
                    {
                        markLinkListWithASCOrder.Add(new CorridorLink { StartOffset = markLink.EndOffset, StartElevation = markLink.EndElevation, EndOffset = markLink.StartOffset, EndElevation = markLink.StartElevation });
                    }
                    else
                    { markLinkListWithASCOrder.Add(markLink); }
                }
                // labelHeight is the largest horizontal length of a link reaching the point from
                // the centreline side; a point on the centreline keeps 0.
                double labelHeight = 0;
                if (Utils.FuzzyEqual(markPoint.Offset, 0))
                {
                }
                else if (markPoint.Offset > 0)
                {
                    // Right of the centreline, the links ending at the point are measured; e.g.
                    // links 0→3.5 and 3.5→5 at a point at 3.5 match only 0→3.5 and give height
                    // 3.5. Max throws when nothing matches, and the catch leaves the height at 0.
                    try { labelHeight = markLinkListWithASCOrder.Where(l => Utils.FuzzyEqual(l.EndOffset, markPoint.Offset) && Utils.FuzzyEqual(l.EndElevation, markPoint.Elevation)).Max(l => l.EndOffset - l.StartOffset); }
                    catch { }
                }
                else if (markPoint.Offset < 0)
                {
                    // Left of the centreline, the links starting at the point are measured
                    // instead; e.g. a point at -2 with link -2→0 gives height 2.
                    try { labelHeight = markLinkListWithASCOrder.Where(l => Utils.FuzzyEqual(l.StartOffset, markPoint.Offset) && Utils.FuzzyEqual(l.StartElevation, markPoint.Elevation)).Max(l => l.EndOffset - l.StartOffset); }
                    catch { }
                }
                // These labels have no owning subassembly, use the cross direction as their
                // reference, and use the Alignment label type.
                MgCTGCodeLabel label = new MgCTGCodeLabel(ObjectId.Null, basePoint, markPoint.Offset, markPoint.Elevation, labelHeight, referenceVector, markPoint.Codes, ColorIndex.Magenta, LabelType.Alignment, true);
                alignmentId.Database.AppendEntity(label);
            }
        }

        /// <summary>
        /// Draws a 2D cross section of the corridor at a station, placed at a point the user picks,
        /// with a ground line sampled from a surface.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("CTGDrawCorridorSection")]
        public static void CTGDrawCorridorSection()
        {
            ObjectId corridorId = ObjectId.Null;
            ObjectId alignmentId = ObjectId.Null;
            double station = 0;
            if (!Utils.SelectCorridorAndGetAlignmentAndStation(ref corridorId, ref alignmentId, ref station)) return;
            CorridorSectionBuilder sectionBuilder = new CorridorSectionBuilder(corridorId, station);
            SubassemblyCollection markList = sectionBuilder.Build();
            // The lowest and highest point offsets set the width over which the ground surface is
            // sampled.
            double minX = markList.Points.Min(l => l.Offset);
            double maxX = markList.Points.Max(l => l.Offset);
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // A null surface id ends the command before anything is drawn.
            ObjectId surfaceId = ed.SelectEntity<Autodesk.Civil.DatabaseServices.Surface>(StringTable.GetSurfacePrompt(), StringTable.GetSurfaceRejectMessage());
            if (surfaceId.IsNull) return;
            // The picked point becomes the section origin: offsets map to +X and elevations to +Y
            // from it.
            Point2d pointOnCenterLine = ed.SelectPoint3d(StringTable.GetSectionPointPrompt()).ToPoint2d();
            if (pointOnCenterLine.IsValid())
            {
                using (var transaction = db.TransactionManager.StartTransaction())
                {
                    Autodesk.Civil.DatabaseServices.Surface surface = transaction.GetObject(surfaceId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    Alignment currentAlignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    Corridor currentCorridor = transaction.GetObject(corridorId, OpenMode.ForRead) as Corridor;
                    var baseline = currentCorridor.Baselines[0];

                    Profile profile = baseline.ProfileId.GetObject(OpenMode.ForRead) as Profile;
                    double elevation = profile.ElevationAt(station);

                    double pointOnCenterLineX = double.NaN;
                    double pointOnCenterLineY = double.NaN;
                    try
                    {
                        currentAlignment.PointLocation(station, 0, ref pointOnCenterLineX, ref pointOnCenterLineY);
                        // A yellow line joins the centreline point in plan, at zero elevation, to
                        // the section origin. If this fails, the error is only logged and drawing
                        // continues.
                        Autodesk.AutoCAD.DatabaseServices.Line surfaceProjectionLine = new Autodesk.AutoCAD.DatabaseServices.Line(new Point3d(pointOnCenterLineX, pointOnCenterLineY, 0), pointOnCenterLine.ToPoint3d());
                        surfaceProjectionLine.ColorIndex = (int)ColorIndex.Yellow;
                        db.AppendEntity(surfaceProjectionLine);
                    }
                    catch (Exception ex)
                    {
                        ed.WriteDebugMessage(ex);
                    }
                    Dictionary<double, double> surfacePointLocationDictionaryBasedXShift = new Dictionary<double, double>();
                    // The ground is sampled at whole-unit offsets over the section width widened
                    // by 20%, with each bound truncated toward zero; e.g. minX -10.4 and maxX 12.5
                    // give offsets -12 through 14.
                    for (int shiftX = (int)(minX * 1.2); shiftX < (int)(maxX * 1.2); shiftX++)
                    {
                        double pointX = double.NaN;
                        double pointY = double.NaN;
                        currentAlignment.PointLocation(station, shiftX, ref pointX, ref pointY);
                        try
                        {
                            // Offsets where the surface has no data throw
                            // PointNotOnEntityException and are logged and skipped, so the ground
                            // line joins the sampled neighbours on either side.
                            double pointOnSurfaceElevation = surface.FindElevationAtXY(pointX, pointY);
                            surfacePointLocationDictionaryBasedXShift.Add(shiftX, pointOnSurfaceElevation);
                        }
                        catch (Autodesk.Civil.PointNotOnEntityException ex)
                        {
                            ed.WriteDebugMessage(ex);
                        }
                    }

                    // Sorting by offset keeps the polyline vertices in left-to-right order.
                    surfacePointLocationDictionaryBasedXShift
                        = surfacePointLocationDictionaryBasedXShift.OrderBy(l => l.Key).ToDictionary(l => l.Key, l => l.Value);

                    // No polyline is made when no offset hit the surface.
                    if (surfacePointLocationDictionaryBasedXShift.Count > 0)
                    {
                        Polyline surfacePointLocationPolyline = new Polyline();
                        int i = 0;
                        foreach (var item in surfacePointLocationDictionaryBasedXShift)
                        {
                            // Each vertex sits its offset to the right of the origin and its
                            // height above the centreline profile elevation up from it; e.g.
                            // offset -5 with ground 101.2 and profile 100 gives origin + (-5,
                            // 1.2).
                            Point2d point = pointOnCenterLine + new Vector2d(x: item.Key, y: item.Value - elevation);
                            surfacePointLocationPolyline.AddVertexAt(i++, point, 0, 0, 0);
                        }
                        surfacePointLocationPolyline.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(0, 255, 0);
                        db.AppendEntity(surfacePointLocationPolyline);
                    }
                    // A small red circle marks the centreline at the section origin.
                    Circle centerPoint = new Circle(pointOnCenterLine.ToPoint3d(), Vector3d.ZAxis, 0.05);
                    centerPoint.ColorIndex = (int)ColorIndex.Red;
                    db.AppendEntity(centerPoint);
                    // The station text splits the station into whole kilometres and the remaining
                    // metres; e.g. 12345.6 gives 12 and 345.6, formatted through the string table.
                    DBText text = new DBText()
                    {
                        TextString = string.Format(StringTable.GetStationFormat(),
                                                 (int)(station / 1000),
                                         (station % 1000).ToString(StringTable.GetMetresFormat())),
                        Position = pointOnCenterLine.ToPoint3d()
                    };
                    text.ColorIndex = 7;
                    db.AppendEntity(text);
                    transaction.Commit();
                }
                // Links are drawn after the commit, directly from their offsets and elevations
                // relative to the origin.
                foreach (CorridorLink markLink in markList.Links)
                {
                    Point2d sourcePoint = pointOnCenterLine + new Vector2d(markLink.StartOffset, markLink.StartElevation);
                    Point2d destPoint = pointOnCenterLine + new Vector2d(markLink.EndOffset, markLink.EndElevation);
                    Autodesk.AutoCAD.DatabaseServices.Line link = new Autodesk.AutoCAD.DatabaseServices.Line(sourcePoint.ToPoint3d(), destPoint.ToPoint3d());
                    link.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(255, 255, 255);
                    db.AppendEntity(link);
                }
                foreach (CorridorPoint markPoint in markList.Points)
                {
                    // Only points that carry codes get a label.
                    if (markPoint.Codes.Empty()) continue;
                    Point2d basePoint = pointOnCenterLine + new Vector2d(markPoint.Offset, markPoint.Elevation);
                    // Link matching, start/end ordering and label height follow the same rules as
                    // in CTGDrawCorridorLabel.
                    List<CorridorLink> markLinkList = markList.Links.Where(l => (Utils.FuzzyEqual(markPoint.Offset, l.EndOffset) && Utils.FuzzyEqual(markPoint.Elevation, l.EndElevation)) || (Utils.FuzzyEqual(markPoint.Offset, l.StartOffset) && Utils.FuzzyEqual(markPoint.Elevation, l.StartElevation))).ToList();
                    List<CorridorLink> markLinkListWithASCOrder = new List<CorridorLink>();
                    for (int i = 0; i < markLinkList.Count; i++)
                    {
                        CorridorLink markLink = markLinkList[i];
                        if (markLink.StartOffset > markLink.EndOffset)
                        {
                            markLinkListWithASCOrder.Add(new CorridorLink { StartOffset = markLink.EndOffset, StartElevation = markLink.EndElevation, EndOffset = markLink.StartOffset, EndElevation = markLink.StartElevation });
                        }
                        else
                        { markLinkListWithASCOrder.Add(markLink); }
                    }
                    double labelHeight = 0;
                    if (Utils.FuzzyEqual(markPoint.Offset, 0))
                    {
                    }
                    else if (markPoint.Offset > 0)
                    {
                        try { labelHeight = markLinkListWithASCOrder.Where(l => Utils.FuzzyEqual(l.EndOffset, markPoint.Offset) && Utils.FuzzyEqual(l.EndElevation, markPoint.Elevation)).Max(l => l.EndOffset - l.StartOffset); }
                        catch { }
                    }
                    else if (markPoint.Offset < 0)
                    {
                        try { labelHeight = markLinkListWithASCOrder.Where(l => Utils.FuzzyEqual(l.StartOffset, markPoint.Offset) && Utils.FuzzyEqual(l.StartElevation, markPoint.Elevation)).Max(l => l.EndOffset - l.StartOffset); }
                        catch { }
                    }
                    // In the section, the X axis is the reference direction and the Profile label
                    // type is used, unlike the plan labels.
                    MgCTGCodeLabel label = new MgCTGCodeLabel(ObjectId.Null, basePoint.ToPoint3d(), markPoint.Offset, markPoint.Elevation, labelHeight, Vector3d.XAxis, markPoint.Codes, ColorIndex.Magenta, LabelType.Profile, true);
                    db.AppendEntity(label);
                }
            }
        }
    }
}
