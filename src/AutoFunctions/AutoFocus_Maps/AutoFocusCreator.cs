/*
 * Supplies AutoFocus instances built from a settings XML kept in a LocalSettingsDirectory.
 * Initialize must run before CreateAutoFunction. It stores the directory and, if there is no entry
 * under the key formed from AutoFocus's simple namespace, a backslash and "LocalSettings", seeds
 * that entry from an XML resource embedded in the assembly. CreateAutoFunction then reads that
 * entry on each call. When the entry is missing, it logs a warning and falls back to default
 * AutoFocusLocalSettings.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps
{
    #region using

    using global::AutoFunctionLibrarySem.AutoFunctions.Helpers;
    using global::AutoFunctionLibrarySem.Infrastructure.Logging;
    using global::AutoFunctionLibrarySem.Interfaces;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Xml.Linq;
    using Fei.Applications.SAL;
    using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_Maps.LocalSettings;

    #endregion

    class AutoFocusCreator : AutoFunctionCreator
    {
        public AutoFocusCreator()
        {
        }
        public override void Initialize(LocalSettingsDirectory settings, IMicroscope microscope)
        {
            this.microscope = microscope;
            localSettings = settings;

            InitColumnSettings();
        }

        private void InitColumnSettings()
        {
            // Seeding happens only when the key is absent, so values already stored in the
            // directory are not overwritten by the embedded defaults.
            if (!localSettings.Contains(GetDirectoryKey(basicSettingsName)))
            {
                CopyDefaultSettings(basicSettingsName);
            }
        }
        private void CopyDefaultSettings(string name)
        {
            try
            {
                using (Stream embeddedStream = GetType().Assembly.GetManifestResourceStream(GetResourceFilename(name)))
                {
                    var doc = XDocument.Load(embeddedStream);
                    XElement settings = doc.Root;

                    localSettings.Set(GetDirectoryKey(name), settings, true);
                }
            }
            catch(Exception e)
            {
                Logger.LogException(e, "Cannot copy default local settings for " + name);
            }
        }
        private string GetResourceFilename(string name)
        {
            // The resource name is the namespace of AutoFocusLocalSettings, a dot, the settings
            // name and ".xml", so the XML must be embedded under exactly that name.
            return typeof(AutoFocusLocalSettings).Namespace + "." + name + ".xml";
        }
        private string GetDirectoryKey(string name)
        {
            return NamespaceHelper.GetSimpleNamespace(typeof(AutoFocus)) + "\\" + name;
        }

        public override string AutoFunctionClassName
        {
            get
            {
                return NamespaceHelper.GetSimpleName(typeof(AutoFocus));
            }
        }

        public override IAutoFunction CreateAutoFunction()
        {
            XElement autoFocusSettings = localSettings.Get(GetDirectoryKey(basicSettingsName));
            if (autoFocusSettings != null)
            {
                return new AutoFocus(new AutoFocusLocalSettings(autoFocusSettings));
            }

            Logger.Log(Severity.Warning, "Cannot find local settings for Autofocus.");
            return new AutoFocus(new AutoFocusLocalSettings());
        }
        
        //used settings
        private LocalSettingsDirectory localSettings;

        private string basicSettingsName = "LocalSettings";
        //interface
        private IMicroscope microscope;
    
    };
}
