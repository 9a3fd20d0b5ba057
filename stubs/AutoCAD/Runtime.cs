// Stand-in of the AutoCAD .NET API (runtime, geometry, colours): only the members WuKong and its example host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WrapperAttribute : Attribute
    {
        public WrapperAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public class RXClass
    {
        static readonly Dictionary<Type, RXClass> classes = new Dictionary<Type, RXClass>();
        RXClass() { }

        public static RXClass GetClass(Type type)
        {
            lock (classes)
            {
                // Every type gets its own RX class on first request, with no name or parent; in
                // AutoCAD it is the registered runtime class of the ObjectARX class the type
                // wraps.
                if (!classes.TryGetValue(type, out var rxClass)) classes[type] = rxClass = new RXClass();
                return rxClass;
            }
        }
    }

    /// <summary>The class dictionary: the RX class of each loaded type whose [Wrapper] names it.</summary>
    public class Dictionary
    {
        public object At(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException) { continue; }
                var type = types.FirstOrDefault(t => t.GetCustomAttribute<WrapperAttribute>()?.Name == name);
                if (type != null) return RXClass.GetClass(type);
            }
            return null;
        }
    }

    public static class SystemObjects
    {
        public static Dictionary ClassDictionary { get; } = new Dictionary();
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public override string ToString() => $"({X:0.####},{Y:0.####})";
    }

    public readonly struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public override string ToString() => $"({X:0.####},{Y:0.####},{Z:0.####})";
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d operator *(Vector3d v, double factor) => new Vector3d(v.X * factor, v.Y * factor, v.Z * factor);
        public Vector3d GetNormal() => this * (1 / Math.Sqrt(X * X + Y * Y + Z * Z));
        public override string ToString() => $"({X:0.####},{Y:0.####},{Z:0.####})";
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public class Color
    {
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public static Color FromRgb(byte red, byte green, byte blue) => new Color { Red = red, Green = green, Blue = blue };
        public override string ToString() => $"{Red},{Green},{Blue}";
    }
}
