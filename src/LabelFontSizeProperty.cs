/*
 * Exposes two double-valued properties, label font size and vertical offset, to the AutoCAD
 * Properties palette through the COM IDynamicProperty2 interface. Both work from the pickfirst
 * selection. Getting a value shows the value of the one selected MgCTGCodeLabel. Setting a value
 * writes it to a group of related labels inside a locked document and a committed transaction,
 * then regenerates the drawing. When the selected label belongs to a subassembly, the group is
 * that subassembly's assembly labels found by AssemblyLabelFinder; otherwise it is every label in
 * the current space.
 */
using System;
using Autodesk.AutoCAD.Windows.OPM;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using WuKongMgd;
using WuKong;
using AssemblyLabeling;
using Autodesk.AutoCAD.EditorInput;


namespace WuKong
{
    /// <summary>
    /// These are the COM class identity and registration attributes. ClassInterfaceType.None
    /// together with a default interface means the palette reaches this object only through
    /// IDynamicProperty2.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("F60AE3DA-0373-4d24-82D2-B2646517ABCB")]
    [ProgId("OPMNetSample.CustomProperty.1")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDynamicProperty2))]
    [ComVisible(true)]
    public class LabelFontSizeProperty : IDynamicProperty2
    {
       
        /// <summary>
        /// Returns the property's GUID parsed from the string table. The string must be in a format
        /// the Guid constructor accepts, or this call throws.
        /// </summary>
        public void GetGUID(out Guid propGUID)
        {
            propGUID = new Guid(Strings.StringTable.GetFontSizePropertyGuid());
        }

        public void GetDisplayName(out string szName)
        {
            szName = Strings.StringTable.GetFontSizePropertyName();
        }

        /// <summary>
        /// The property is enabled for every object, whatever pUnk refers to.
        /// </summary>
        public void IsPropertyEnabled(System.Object pUnk, out int bEnabled)
        {
            bEnabled = 1;
        }

        public void IsPropertyReadOnly(out int bReadonly)
        {
            bReadonly = 0;
        }

        /// <summary>
        /// The description reuses the display name text.
        /// </summary>
        public void GetDescription(out string szName)
        {
            szName = Strings.StringTable.GetFontSizePropertyName();
        }

        /// <summary>
        /// Always throws a COMException carrying a fixed failure code instead of returning a name.
        /// </summary>
        public void GetCurrentValueName(out string szName)
        {
            throw new COMException(null, unchecked((int)0x80004001));
        }

        /// <summary>
        /// Declares the value as VT_R8, a double. SetCurrentValueData relies on this by unboxing
        /// varData straight to double.
        /// </summary>
        public void GetCurrentValueType(out ushort varType)
        {
            varType = (ushort)VarEnum.VT_R8;
        }

        /// <summary>
        /// Fills pVarData only when the implied selection holds exactly one object. With no
        /// selection, or with several objects selected, pVarData is left as it was passed in.
        /// </summary>
        public void GetCurrentValueData(Object pUnk, ref object pVarData)
        {


            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // get the current selection
            PromptSelectionResult selectionRes = ed.SelectImplied();
            if (selectionRes.Status == PromptStatus.OK)
            {
                var ids = selectionRes.Value;
                if (ids.Count == 1)
                {
                    var selectedId = selectionRes.Value.GetObjectIds()[0];
                    using (var transaction = selectedId.Database.TransactionManager.StartTransaction())
                    {
                        var selectedLabel = transaction.GetObject(selectedId, OpenMode.ForRead) as MgCTGCodeLabel;
                        pVarData = selectedLabel.FontSize;
                    }

                }
            }

        }


       
        /// <summary>
        /// Writes the new size to every label in the group that shares the selected label's
        /// LabelType, so point and line labels of that type both change. Example: selecting a label
        /// and entering 2.5 sets 2.5 on all labels of that LabelType in the same assembly and
        /// leaves other types as they were.
        /// </summary>
        public void SetCurrentValueData(System.Object pUnk, object varData)
        {
            var fontSize = (double)varData;

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // get the current selection
            PromptSelectionResult selectionRes = ed.SelectImplied();
            if (selectionRes.Status == PromptStatus.OK)
            {
                var ids = selectionRes.Value;
                if (ids.Count == 1)
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    var selectedId = selectionRes.Value.GetObjectIds()[0];
                    // The document is locked because the palette calls this from outside a
                    // command, and writing to the database there requires a lock.
                    using (var mLock = doc.LockDocument())
                    {
                        using (var transaction = selectedId.Database.TransactionManager.StartTransaction())
                        {
                            var selectedLabel = transaction.GetObject(selectedId, OpenMode.ForRead) as MgCTGCodeLabel;
                            var type = selectedLabel.LabelType;
                            var subassemblyId = selectedLabel.SubassemblyId;
                            // With a null SubassemblyId there is no assembly to search, so the
                            // scope widens to every label in the current space.
                            if (!subassemblyId.IsNull)
                            {
                                var subassembly = subassemblyId.GetObject(OpenMode.ForRead) as Subassembly;
                                var assemblyId = subassembly.AssemblyId;
                                var labelFinder = new AssemblyLabelFinder(assemblyId);
                                // GetLabels runs its own transaction, nested in this one. The
                                // labels are then opened for write through this outer transaction,
                                // which is why the Commit below saves them.
                                var labelIds = labelFinder.GetLabels();
                                foreach (var id in labelIds)
                                {
                                    var label = id.GetObject(OpenMode.ForWrite) as MgCTGCodeLabel;
                                    if (label.LabelType != type)
                                        continue;
                                    label.FontSize = fontSize;
                                }
                            }
                            else
                            {
                                var list = selectedId.Database.FindEntities<MgCTGCodeLabel>();
                                foreach (var id in list)
                                {
                                    
                                    var label = id.GetObject(OpenMode.ForWrite) as MgCTGCodeLabel;
                                    if (label.LabelType != type)
                                        continue;
                                    label.FontSize = fontSize;

                                }

                            }

                            // Without Commit the transaction would abort on dispose, and every
                            // change above would be lost.
                            transaction.Commit();
                        }
                    }


                }
            }
            // Regen also runs when the selection did not hold exactly one object, so the display
            // is redrawn in either case.
            ed.Regen();

        }

        /// <summary>
        /// Keeps the notification sink passed in by the palette; Disconnect clears it again.
        /// </summary>
        public void Connect(System.Object pSink)
        {
            m_pDynamicPropertyNotify = (IDynamicPropertyNotify2)pSink;
        }

        public void Disconnect()
        {
            m_pDynamicPropertyNotify = null;
        }
        IDynamicPropertyNotify2 m_pDynamicPropertyNotify = null;

    }


    /// <summary>
    /// Follows the same COM registration pattern as LabelFontSizeProperty, with its own class GUID
    /// and a property GUID taken from the string table.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("066DA588-80ED-45D9-81D6-ACD0B8EABAAD")]
    [ProgId("OPMNetSample.CustomProperty.1")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDynamicProperty2))]
    [ComVisible(true)]
    public class LabelOffsetYProperty : IDynamicProperty2
    {
        public void GetGUID(out Guid propGUID)
        {
            propGUID = new Guid(Strings.StringTable.GetOffsetYPropertyGuid());
        }

        public void GetDisplayName(out string szName)
        {
            szName = Strings.StringTable.GetOffsetYPropertyName();
        }

        public void IsPropertyEnabled(System.Object pUnk, out int bEnabled)
        {
            bEnabled = 1;
        }

        public void IsPropertyReadOnly(out int bReadonly)
        {
            bReadonly = 0;
        }

        public void GetDescription(out string szName)
        {
            szName = Strings.StringTable.GetOffsetYPropertyName();
        }

        public void GetCurrentValueName(out string szName)
        {
            throw new COMException(null, unchecked((int)0x80004001));
        }

        public void GetCurrentValueType(out ushort varType)
        {
            varType = (ushort)VarEnum.VT_R8;
        }

        /// <summary>
        /// Uses the same selection rule as the font size getter: only a single selected label
        /// reports its OffsetY.
        /// </summary>
        public void GetCurrentValueData(Object pUnk, ref object pVarData)
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // get the current selection
            PromptSelectionResult selectionRes = ed.SelectImplied();
            if (selectionRes.Status == PromptStatus.OK)
            {
                var ids = selectionRes.Value;
                if (ids.Count == 1)
                {
                    var selectedId = selectionRes.Value.GetObjectIds()[0];
                    using (var transaction = selectedId.Database.TransactionManager.StartTransaction())
                    {
                        var selectedLabel = transaction.GetObject(selectedId, OpenMode.ForRead) as MgCTGCodeLabel;
                        pVarData = selectedLabel.OffsetY;
                    }

                }
            }

        }



        /// <summary>
        /// Unlike the font size setter, the assembly scope matches on IsPointLabel only and ignores
        /// LabelType. The current-space scope requires both LabelType and IsPointLabel to match.
        /// Example: selecting a point label sets the offset on every point label of its assembly,
        /// while line labels keep their offset.
        /// </summary>
        public void SetCurrentValueData(System.Object pUnk, object varData)
        {
            var offsety = (double)varData;

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // get the current selection
            PromptSelectionResult selectionRes = ed.SelectImplied();
            if (selectionRes.Status == PromptStatus.OK)
            {
                var ids = selectionRes.Value;
                if (ids.Count == 1)
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    var selectedId = selectionRes.Value.GetObjectIds()[0];
                    // As in the font size setter, the lock is required for writing from the
                    // palette, and the Commit below is what keeps the new offsets.
                    using (var mLock = doc.LockDocument())
                    {
                        using (var transaction = selectedId.Database.TransactionManager.StartTransaction())
                        {
                            var selectedLabel = transaction.GetObject(selectedId, OpenMode.ForRead) as MgCTGCodeLabel;
                            var isPointLabel = selectedLabel.IsPointLabel;
                            var subassemblyId = selectedLabel.SubassemblyId;

                            if (!subassemblyId.IsNull)
                            {
                                var subassembly = subassemblyId.GetObject(OpenMode.ForRead) as Subassembly;
                                var assemblyId = subassembly.AssemblyId;
                                var labelFinder = new AssemblyLabelFinder(assemblyId);
                                var labelIds = labelFinder.GetLabels();
                                foreach (var id in labelIds)
                                {
                                    var label = id.GetObject(OpenMode.ForWrite) as MgCTGCodeLabel;
                                    if (label.IsPointLabel != isPointLabel)
                                        continue;
                                    label.OffsetY = offsety;
                                }
                            }
                            else
                            {
                                foreach (var id in selectedId.Database.FindEntities<MgCTGCodeLabel>())
                                {
                                    var label = id.GetObject(OpenMode.ForWrite) as MgCTGCodeLabel;
                                    if (label.LabelType != selectedLabel.LabelType || label.IsPointLabel != isPointLabel)
                                        continue;
                                    label.OffsetY = offsety;
                                }
                            }



                            transaction.Commit();
                        }
                    }


                }
            }
            ed.Regen();

        }

        public void Connect(System.Object pSink)
        {
            m_pDynamicPropertyNotify = (IDynamicPropertyNotify2)pSink;
        }

        public void Disconnect()
        {
            m_pDynamicPropertyNotify = null;
        }
        IDynamicPropertyNotify2 m_pDynamicPropertyNotify = null;

    }
}
