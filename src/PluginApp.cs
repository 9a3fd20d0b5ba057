/*
 * Loads two companion assemblies from the plugin's folder on start-up and registers three label
 * properties (font size, X offset and Y offset) with the property manager of the CTGCodeLabel
 * runtime class, removing them again on shutdown.
 */
using System;
using System.Reflection;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.OPM;

namespace WuKong
{
    public class PluginApp : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// The property instances are kept so Terminate can remove exactly the objects that were
        /// added.
        /// </summary>
        protected internal LabelFontSizeProperty labelFontSizeProperty = null;

        protected internal LabelOffsetXProperty labelOffsetXProperty = null;

        protected internal LabelOffsetYProperty labelOffsetYProperty = null;

        public void Initialize()
        {
            try
            {
                string pluginDirectoryPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string dllPath = Path.Combine(pluginDirectoryPath, "WuKongMgd.dll");
                // Both assemblies are loaded before the class lookup by name below.
                Assembly.LoadFrom(dllPath);
                dllPath = Path.Combine(pluginDirectoryPath, "asdkOPMNetExt.dll");
                Assembly.LoadFrom(dllPath);

                Dictionary d = SystemObjects.ClassDictionary;
                RXClass r = (RXClass)d.At("CTGCodeLabel");
                IPropertyManager2 opMgr = (IPropertyManager2)xOPM.xGET_OPMPROPERTY_MANAGER(r);
                labelFontSizeProperty = new LabelFontSizeProperty();
                opMgr.AddProperty(labelFontSizeProperty);
                labelOffsetXProperty = new LabelOffsetXProperty();
                opMgr.AddProperty(labelOffsetXProperty);
                labelOffsetYProperty = new LabelOffsetYProperty();
                opMgr.AddProperty(labelOffsetYProperty);
            }
            catch (System.Exception) { }
        }


        /// <summary>
        /// Unregisters the three properties from the same class's property manager and clears the
        /// fields.
        /// </summary>
        public void Terminate()
        {
            Dictionary d = SystemObjects.ClassDictionary;
            RXClass r = (RXClass)d.At("CTGCodeLabel");
            IPropertyManager2 opMgr = (IPropertyManager2)xOPM.xGET_OPMPROPERTY_MANAGER(r);
            opMgr.RemoveProperty(labelFontSizeProperty);
            labelFontSizeProperty = null;
            opMgr.RemoveProperty(labelOffsetXProperty);
            labelOffsetXProperty = null;
            opMgr.RemoveProperty(labelOffsetYProperty);
            labelOffsetYProperty = null;
        }
    }
}
