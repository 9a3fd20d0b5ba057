// Stand-in of asdkOPMNetExt, AutoCAD's OPM .NET extension: the dynamic properties that the properties palette
// lists for an RX class, kept in one property manager per class.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Windows.OPM
{
    public interface IDynamicProperty2
    {
        void GetGUID(out Guid propGUID);
        void GetDisplayName(out string szName);
        void IsPropertyEnabled(object pUnk, out int bEnabled);
        void IsPropertyReadOnly(out int bReadonly);
        void GetDescription(out string szName);
        void GetCurrentValueName(out string szName);
        void GetCurrentValueType(out ushort varType);
        void GetCurrentValueData(object pUnk, ref object pVarData);
        void SetCurrentValueData(object pUnk, object varData);
        void Connect(object pSink);
        void Disconnect();
    }

    /// <summary>
    /// This stub interface has no members, unlike the OPM one, through which a property reports
    /// changes back to the palette.
    /// </summary>
    public interface IDynamicPropertyNotify2 { }

    public interface IPropertyManager2
    {
        void AddProperty(object pDynPropObj);
        void RemoveProperty(object pDynPropObj);
        /// <summary>The properties added, in order: what the palette lists.</summary>
        IReadOnlyList<object> Properties { get; }
    }

    public static class xOPM
    {
        static readonly Dictionary<RXClass, PropertyManager> managers = new Dictionary<RXClass, PropertyManager>();

        public static object xGET_OPMPROPERTY_MANAGER(RXClass rxClass)
        {
            lock (managers)
            {
                if (!managers.TryGetValue(rxClass, out var manager)) managers[rxClass] = manager = new PropertyManager();
                return manager;
            }
        }

        class PropertyManager : IPropertyManager2
        {
            readonly List<object> properties = new List<object>();
            public IReadOnlyList<object> Properties => properties;
            public void AddProperty(object pDynPropObj) => properties.Add(pDynPropObj);
            public void RemoveProperty(object pDynPropObj) => properties.Remove(pDynPropObj);
        }
    }
}
