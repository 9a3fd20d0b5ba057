using System;
using System.Reflection;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.OPM;

namespace WuKong
{
    public class PluginApp : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        protected internal LabelFontSizeProperty labelFontSizeProperty = null;

        protected internal LabelOffsetXProperty labelOffsetXProperty = null;

        protected internal LabelOffsetYProperty labelOffsetYProperty = null;

        public void Initialize()
        {
            try
            {
                string settingDirectoryPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string dllPath2 = Path.Combine(settingDirectoryPath, "WuKongMgd.dll");
                Assembly.LoadFrom(dllPath2);
                dllPath2 = Path.Combine(settingDirectoryPath, "asdkOPMNetExt.dll");
                Assembly.LoadFrom(dllPath2);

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
