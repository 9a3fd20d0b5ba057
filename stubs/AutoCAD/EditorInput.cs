// Stand-in of AutoCAD's document and command line: the Editor reads each answer as a line of a TextReader
// (the console unless a test gives one) and writes prompts and messages to a TextWriter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Document(TextReader input = null, TextWriter output = null)
        {
            Database = new Database();
            Editor = new Editor(Database, input ?? Console.In, output ?? Console.Out, input != null || Console.IsInputRedirected);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        /// <summary>
        /// The lock here locks nothing and its Dispose releases nothing, unlike AutoCAD, where
        /// LockDocument locks the document until disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, Error }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) : base(status, null) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, null) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value) : base(status, null) { Value = value; }
        public double Value { get; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, null) { Value = value; }
        public SelectionSet Value { get; }
    }

    public class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => ids.ToArray();
    }

    public class PromptEntityOptions
    {
        internal readonly List<Type> AllowedClasses = new List<Type>();
        internal string RejectMessage = "";
        public PromptEntityOptions(string message) { Message = message; }
        public string Message { get; }
        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// exactMatch is ignored, so subclasses always pass, and no reject message is required
        /// first; AutoCAD limits the match to the exact class when exactMatch is true and throws if
        /// SetRejectMessage was not called before.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => AllowedClasses.Add(type);
    }

    public class Editor
    {
        readonly Database database;
        readonly TextReader input;
        readonly TextWriter output;
        readonly bool echo;
        ObjectId[] implied = new ObjectId[0];

        internal Editor(Database database, TextReader input, TextWriter output, bool echo)
        {
            this.database = database;
            this.input = input;
            this.output = output;
            this.echo = echo;
        }

        /// <summary>Writes the prompt and reads one answer; null at the end of input.</summary>
        string Ask(string message)
        {
            output.Write(message);
            var line = input.ReadLine();
            if (echo) output.Write(line);
            return line?.Trim();
        }

        public PromptResult GetString(string message)
        {
            var line = Ask(message);
            return new PromptResult(line == null ? PromptStatus.Cancel : PromptStatus.OK, line);
        }

        /// <summary>The entity is typed as its handle, in hex; Enter or the end of input cancels.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var line = Ask(options.Message);
                if (string.IsNullOrEmpty(line)) return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null);
                long.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle);
                var id = ((BlockTableRecord)database.CurrentSpaceId.GetObject(OpenMode.ForRead)).FirstOrDefault(e => e.Handle.Value == handle);
                var entity = id.GetObject(OpenMode.ForRead);
                if (entity != null && (options.AllowedClasses.Count == 0 || options.AllowedClasses.Any(t => t.IsInstanceOfType(entity))))
                    return new PromptEntityResult(PromptStatus.OK, id);
                WriteMessage(options.RejectMessage);
            }
        }

        /// <summary>A point is typed as x,y[,z].</summary>
        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                var line = Ask(message);
                if (string.IsNullOrEmpty(line)) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                var parts = line.Split(',').Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
                if ((parts.Length == 2 || parts.Length == 3) && !parts.Any(double.IsNaN))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(parts[0], parts[1], parts.Length == 3 ? parts[2] : 0));
            }
        }

        public PromptDoubleResult GetDouble(string message)
        {
            while (true)
            {
                var line = Ask(message);
                if (string.IsNullOrEmpty(line)) return new PromptDoubleResult(PromptStatus.Cancel, 0);
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    return new PromptDoubleResult(PromptStatus.OK, value);
            }
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects;

        public PromptSelectionResult SelectImplied() =>
            new PromptSelectionResult(implied.Length > 0 ? PromptStatus.OK : PromptStatus.Error, new SelectionSet(implied));

        public void WriteMessage(string message, params object[] parameter) =>
            output.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>
        /// Does nothing in this stub; in AutoCAD, Regen regenerates the drawing's display.
        /// </summary>
        public void Regen() { }
    }
}
