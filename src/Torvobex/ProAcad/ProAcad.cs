/*
 * Small extension helpers for AutoCAD: editor prompts that return a sentinel value instead of a
 * failed result, appending an entity to the current space in its own transaction, 2D/3D point
 * conversion, and an emptiness test for sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Torvobex.ProAcad.Common
{
    public static class EditorExtensions
    {
        public static ObjectId SelectEntity<T>(this Editor ed, string message, string rejectMessage)
        {
            var options = new PromptEntityOptions(message);
            // AutoCAD requires the reject message to be set before any allowed class is added.
            options.SetRejectMessage(rejectMessage);
            // false allows classes derived from T as well as T itself.
            options.AddAllowedClass(typeof(T), false);
            var result = ed.GetEntity(options);
            // Cancel or any other non-OK status gives ObjectId.Null, which callers test with
            // IsNull.
            return result.Status == PromptStatus.OK ? result.ObjectId : ObjectId.Null;
        }

        public static Point3d SelectPoint3d(this Editor ed, string message)
        {
            var result = ed.GetPoint(message);
            // A failed pick returns an all-NaN point; after ToPoint2d, IsValid tells it apart from
            // a real one.
            return result.Status == PromptStatus.OK ? result.Value : new Point3d(double.NaN, double.NaN, double.NaN);
        }

        public static void WriteDebugMessage(this Editor ed, Exception ex)
        {
            ed.WriteMessage("\n" + ex.Message);
        }
    }
}

namespace Torvobex.ProAcad.Database
{
    public static class DatabaseExtensions
    {
        public static ObjectId AppendEntity(this Autodesk.AutoCAD.DatabaseServices.Database db, Entity entity)
        {
            using (var transaction = db.TransactionManager.StartTransaction())
            {
                var space = transaction.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                var id = space.AppendEntity(entity);
                // Registers the new entity with the transaction so it is kept when the transaction
                // commits; the id is returned after the commit.
                transaction.AddNewlyCreatedDBObject(entity, true);
                transaction.Commit();
                return id;
            }
        }
    }
}

namespace Torvobex.ProAcad.Geometry
{
    public static class GeometryExtensions
    {
        public static Point2d ToPoint2d(this Point3d point) { return new Point2d(point.X, point.Y); }

        public static Point3d ToPoint3d(this Point2d point) { return new Point3d(point.X, point.Y, 0); }

        /// <summary>
        /// Only NaN counts as invalid; infinite coordinates pass.
        /// </summary>
        public static bool IsValid(this Point2d point) { return !double.IsNaN(point.X) && !double.IsNaN(point.Y); }
    }
}

namespace Torvobex.ProAcad.LINQ
{
    public static class EnumerableExtensions
    {
        public static bool Empty<T>(this IEnumerable<T> source) { return !source.Any(); }
    }
}
