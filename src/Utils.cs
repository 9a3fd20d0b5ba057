/*
 * Shared helpers for the commands: erasing a list of objects, comparing doubles with a tolerance,
 * and the prompt sequence that picks a corridor and asks for a station.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using Torvobex.ProAcad.Common;
using Strings;

namespace WuKong
{
    public static class Utils
    {
        public static void Erase<T>(List<ObjectId> ids) where T : DBObject
        {
            foreach (var id in ids)
            {
                // Each id gets its own transaction, so erasures already committed stay if a later
                // one throws.
                using (var transaction = id.Database.TransactionManager.StartTransaction())
                {
                    (transaction.GetObject(id, OpenMode.ForWrite) as T).Erase();
                    transaction.Commit();
                }
            }
        }

        public static bool FuzzyEqual(double a, double b)
        {
            // Absolute tolerance: 1.0000005 equals 1, and the same bound applies however large the
            // values are.
            return Math.Abs(a - b) < 1e-6;
        }

        public static bool SelectCorridorAndGetAlignmentAndStation(ref ObjectId corridorId, ref ObjectId alignmentId, ref double station)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            corridorId = ed.SelectEntity<Corridor>(StringTable.GetCorridorPrompt(), StringTable.GetCorridorRejectMessage());
            // The ref arguments are written as they are got, so on a false return corridorId or
            // alignmentId may already be changed.
            if (corridorId.IsNull) return false;
            using (var transaction = corridorId.Database.TransactionManager.StartTransaction())
            {
                var corridor = transaction.GetObject(corridorId, OpenMode.ForRead) as Corridor;
                // Only the first baseline's alignment is taken; the transaction only reads, so it
                // is not committed.
                alignmentId = corridor.Baselines[0].AlignmentId;
            }
            var result = ed.GetDouble(StringTable.GetStationPrompt());
            if (result.Status != PromptStatus.OK) return false;
            // The station is taken as typed, with no check against the corridor's range.
            station = result.Value;
            return true;
        }
    }
}
