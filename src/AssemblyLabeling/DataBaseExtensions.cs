/*
 * Collects, for one Civil 3D assembly, the ids of the MgCTGCodeLabel entities tied to its
 * subassemblies, along with the point or link records of each subassembly. It also provides a
 * current-space entity search and a color rotator. AssemblyLabelFinder walks the assembly's own
 * groups and then the groups of each offset assembly, so subassemblies from both are covered.
 * Label ids come from FindEntities and are kept when their SubassemblyId is among those gathered.
 * Each lookup method opens its own transaction and returns only ids, so the objects must be opened
 * again by the caller.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;
using Torvobex.ProAcad.Database;
using WuKongMgd;

namespace AssemblyLabeling
{
    class AssemblyLabelFinder
    {
        ObjectId assemblyId;
        /// <summary>
        /// Selector values for GetLabels(int): 0 keeps every matching label, 1 only point labels
        /// and 2 only line labels. Any other value passes neither test in the loop and yields an
        /// empty list.
        /// </summary>
        static int allLabels = 0, pointLabels = 1, lineLabels = 2;

        public AssemblyLabelFinder(ObjectId assemblyId)
        {
            this.assemblyId = assemblyId;
        }

        public List<ObjectId> GetLabels()
        {
            return GetLabels(allLabels);
        }

        public List<ObjectId> GetLineLabels()
        {
            return GetLabels(lineLabels);
        }

        public List<ObjectId> GetPointLabels()
        {
            return GetLabels(pointLabels);
        }

        /// <summary>
        /// Returns the ids of labels in the current space whose subassembly belongs to this
        /// assembly, filtered by kind. Example: with kind 2, a label whose IsPointLabel is false
        /// and whose SubassemblyId is in the gathered list is kept, while a point label of the same
        /// subassembly is skipped.
        /// </summary>
        public List<ObjectId> GetLabels(int kind)
        {
            var result = new List<ObjectId>();
            // The transaction must stay open while ids are opened with GetObject below, because
            // those calls go through the database's top transaction.
            using (var transaction = assemblyId.Database.TransactionManager.StartTransaction())
            {
                var subassemblyIds = new List<ObjectId>();
                var assembly = assemblyId.GetObject(OpenMode.ForRead) as Assembly;
                foreach (AssemblyGroup group in assembly.Groups)
                {
                    foreach (ObjectId subassemblyId in group.GetSubassemblyIds())
                    {
                        subassemblyIds.Add(subassemblyId);
                    }
                }
                // Offset assemblies carry their own groups, and without this loop labels on their
                // subassemblies would be missed. A subassembly listed twice only adds a duplicate
                // entry, which Contains ignores.
                foreach (OffsetAssembly offsetAssembly in assembly.OffsetAssemblies)
                {
                    foreach (AssemblyGroup group in offsetAssembly.Groups)
                    {
                        foreach (ObjectId subassemblyId in group.GetSubassemblyIds())
                        {
                            subassemblyIds.Add(subassemblyId);
                        }
                    }
                }

                // FindEntities starts a nested transaction and scans only the current space, so
                // labels in other layouts are never found.
                var labelIds = assemblyId.Database.FindEntities<MgCTGCodeLabel>();

                if (kind == allLabels)
                {
                    // Returns from inside the using block, so the transaction is disposed after
                    // the list is built. The all-labels case does not look at IsPointLabel.
                    return labelIds.Where(id => subassemblyIds.Contains((id.GetObject(OpenMode.ForRead) as MgCTGCodeLabel).SubassemblyId)).ToList();
                }
                else
                {
                    foreach (var labelId in labelIds)
                    {
                        var label = labelId.GetObject(OpenMode.ForRead) as MgCTGCodeLabel;
                        if (subassemblyIds.Contains(label.SubassemblyId))
                        {
                            if (label.IsPointLabel && kind == pointLabels ||
                                !label.IsPointLabel && kind == lineLabels)
                            {
                                result.Add(labelId);
                            }
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Maps each subassembly id of the assembly and of its offset assemblies to the records its
        /// reader loads. If the same id occurs in more than one group, the later load replaces the
        /// earlier one. An assembly with no groups gives an empty dictionary.
        /// </summary>
        public Dictionary<ObjectId, List<LabelPoint>> GetSubassemblyPoints()
        {
            var result = new Dictionary<ObjectId, List<LabelPoint>>();
            using (var transaction = assemblyId.Database.TransactionManager.StartTransaction())
            {
                var assembly = assemblyId.GetObject(OpenMode.ForRead) as Assembly;
                //handle assembly
                foreach (AssemblyGroup group in assembly.Groups)
                {
                    foreach (ObjectId subassemblyId in group.GetSubassemblyIds())
                    {
                        var reader = new SubassemblyReader(subassemblyId);
                        result[subassemblyId] = reader.LoadPointRecords();
                    }

                }
                foreach (OffsetAssembly offsetAssembly in assembly.OffsetAssemblies)
                {
                    foreach (AssemblyGroup group in offsetAssembly.Groups)
                    {
                        foreach (ObjectId subassemblyId in group.GetSubassemblyIds())
                        {
                            var reader = new SubassemblyReader(subassemblyId);
                            result[subassemblyId] = reader.LoadPointRecords();
                        }
                    }
                }

            }
            return result;

        }
        /// <summary>
        /// Walks the groups in the same way as GetSubassemblyPoints, but fills each entry from
        /// LoadLinkRecords. The values are therefore link records held in LabelPoint lists.
        /// </summary>
        public Dictionary<ObjectId, List<LabelPoint>> GetSubassemblyLinks()
        {
            var result = new Dictionary<ObjectId, List<LabelPoint>>();
            using (var transaction = assemblyId.Database.TransactionManager.StartTransaction())
            {
                var assembly = assemblyId.GetObject(OpenMode.ForRead) as Assembly;
                //handle assembly
                foreach (AssemblyGroup group in assembly.Groups)
                {
                    foreach (ObjectId subassemblyId in group.GetSubassemblyIds())
                    {
                        var reader = new SubassemblyReader(subassemblyId);
                        result[subassemblyId] = reader.LoadLinkRecords();
                    }

                }
                foreach (OffsetAssembly offsetAssembly in assembly.OffsetAssemblies)
                {
                    foreach (AssemblyGroup group in offsetAssembly.Groups)
                    {
                        foreach (ObjectId subassemblyId in group.GetSubassemblyIds())
                        {
                            var reader = new SubassemblyReader(subassemblyId);
                            result[subassemblyId] = reader.LoadLinkRecords();
                        }
                    }
                }

            }
            return result;

        }
    }

    static class DataBaseExtensions
    {
        /// <summary>
        /// Lists the ids of entities in the space named by CurrentSpaceId whose runtime type is T
        /// or derives from it. Each entity is opened read-only just for the type test, and an empty
        /// space gives an empty list.
        /// </summary>
        public static List<ObjectId> FindEntities<T>(this Database db) where T : Autodesk.AutoCAD.DatabaseServices.Entity
        {
            var result = new List<ObjectId>();
            using (var transaction = db.TransactionManager.StartTransaction())
            {
                var space = transaction.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId id in space)
                {
                    if (transaction.GetObject(id, OpenMode.ForRead) is T) result.Add(id);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Hands out ColorIndex values one per call and wraps around. Example: if the enum held three
    /// values, calls would return the first, second and third, then the first again, because index
    /// is reset to 0 once it reaches count.
    /// </summary>
    class ColorCycler
    {
        private int index;
        private int count;
        private Array colors;

        public ColorCycler()
        {
            index = 0;
            // The values are cached once, in the order Enum.GetValues returns them, and count
            // fixes the wrap point.
            colors = Enum.GetValues(typeof(ColorIndex));
            count = colors.Length;
        }

        public ColorIndex NextColor()
        {
            var color = (ColorIndex)colors.GetValue(index++);
            if (index == count) index = 0;
            return color;
        }
    }





}
