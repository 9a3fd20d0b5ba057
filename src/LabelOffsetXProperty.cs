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
    [System.Runtime.InteropServices.GuidAttribute("5B8E2C4A-9D1F-4E73-A6B0-3C7D18F2E945")]
    [ProgId("OPMNetSample.CustomProperty.1")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IDynamicProperty2))]
    [ComVisible(true)]
    public class LabelOffsetXProperty : IDynamicProperty2
    {
        public void GetGUID(out Guid propGUID)
        {
            propGUID = new Guid(Strings.StringTable.GetOffsetXPropertyGuid());
        }

        public void GetDisplayName(out string szName)
        {
            szName = Strings.StringTable.GetOffsetXPropertyName();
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
            szName = Strings.StringTable.GetOffsetXPropertyName();
        }

        public void GetCurrentValueName(out string szName)
        {
            throw new COMException(null, unchecked((int)0x80004001));
        }

        public void GetCurrentValueType(out ushort varType)
        {
            varType = (ushort)VarEnum.VT_R8;
        }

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
                    var id2 = selectionRes.Value.GetObjectIds()[0];
                    using (var t2 = id2.Database.TransactionManager.StartTransaction())
                    {
                        var e2 = t2.GetObject(id2, OpenMode.ForRead) as MgCTGCodeLabel;
                        pVarData = e2.OffsetX;
                    }

                }
            }

        }

        public void SetCurrentValueData(System.Object pUnk, object varData)
        {
            var offsetx = (double)varData;

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            // get the current selection
            PromptSelectionResult selectionRes = ed.SelectImplied();
            if (selectionRes.Status == PromptStatus.OK)
            {
                var ids = selectionRes.Value;
                if (ids.Count == 1)
                {
                    var ed2 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    var id2 = selectionRes.Value.GetObjectIds()[0];
                    using (var mLock = ed2.LockDocument())
                    {
                        using (var t2 = id2.Database.TransactionManager.StartTransaction())
                        {
                            var e2 = t2.GetObject(id2, OpenMode.ForRead) as MgCTGCodeLabel;
                            var isPointLabel = e2.IsPointLabel;
                            var subassemblyId = e2.SubassemblyId;

                            if (!subassemblyId.IsNull)
                            {
                                var subassembly = subassemblyId.GetObject(OpenMode.ForRead) as Subassembly;
                                var assemblyId2 = subassembly.AssemblyId;
                                var helper2 = new AssemblyLabelFinder(assemblyId2);
                                var ids2 = helper2.GetLabels();
                                foreach (var id in ids2)
                                {
                                    var lv = id.GetObject(OpenMode.ForWrite) as MgCTGCodeLabel;
                                    if (lv.IsPointLabel != isPointLabel)
                                        continue;
                                    lv.OffsetX = offsetx;
                                }
                            }
                            else
                            {
                                foreach (var id in id2.Database.FindEntities<MgCTGCodeLabel>())
                                {
                                    var lv = id.GetObject(OpenMode.ForWrite) as MgCTGCodeLabel;
                                    if (lv.LabelType != e2.LabelType || lv.IsPointLabel != isPointLabel)
                                        continue;
                                    lv.OffsetX = offsetx;
                                }
                            }

                            t2.Commit();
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
