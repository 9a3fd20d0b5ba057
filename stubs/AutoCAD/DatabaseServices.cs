// Stand-in of AutoCAD's drawing database: objects are live, no undo; a transaction's Commit and Dispose do nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public readonly struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public readonly record struct ObjectId
    {
        readonly DBObject target;
        internal ObjectId(DBObject target) { this.target = target; }
        public static ObjectId Null => default;
        public bool IsNull => target == null;
        public Handle Handle => target?.Handle ?? default;
        public Database Database => target?.Database;
        /// <summary>
        /// The mode is ignored and no transaction is needed in this stub; in AutoCAD, GetObject
        /// needs an active transaction, and an object opened ForRead can't be modified.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => target;
        public override string ToString() => IsNull ? "Null" : Handle.ToString();
    }

    public class Database
    {
        long nextHandle = 1;

        public Database()
        {
            TransactionManager = new TransactionManager();
            CurrentSpaceId = Add(new BlockTableRecord());
        }

        public ObjectId CurrentSpaceId { get; }
        public TransactionManager TransactionManager { get; }

        internal ObjectId Add(DBObject dbObject)
        {
            dbObject.Database = this;
            dbObject.Handle = new Handle(nextHandle++);
            return dbObject.ObjectId;
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public void AddNewlyCreatedDBObject(DBObject dbObject, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        internal BlockTableRecord Owner;
        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public void Erase() => Owner?.Remove(ObjectId);
    }

    /// <summary>A space of the drawing: enumerates the ids of its entities.</summary>
    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        readonly List<ObjectId> entityIds = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            var id = Database.Add(entity);
            entity.Owner = this;
            entityIds.Add(id);
            return id;
        }

        internal void Remove(ObjectId id) => entityIds.Remove(id);
        public IEnumerator<ObjectId> GetEnumerator() => entityIds.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Entity : DBObject
    {
        public Color Color { get; set; }
        public int ColorIndex { get; set; } = 256;
    }

    public class Line : Entity
    {
        public Line(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
    }

    public class Polyline : Entity
    {
        readonly List<Point2d> vertices = new List<Point2d>();
        public int NumberOfVertices => vertices.Count;
        /// <summary>
        /// Bulge and widths are dropped in this stub; AutoCAD's Polyline stores them with the
        /// vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) => vertices.Insert(index, point);
        public Point2d GetPoint2dAt(int index) => vertices[index];
    }

    public class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
    }

    public class DBText : Entity
    {
        public string TextString { get; set; }
        public Point3d Position { get; set; }
    }
}
