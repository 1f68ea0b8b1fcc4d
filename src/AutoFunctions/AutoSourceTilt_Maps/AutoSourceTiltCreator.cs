/*
 * Builds AutoSourceTilt instances whose local settings are chosen by the microscope's electron
 * final lens. Initialize has to run first: it stores the settings directory and microscope, then
 * seeds the directory with embedded XML defaults for every column name that has no entry yet.
 * CreateAutoFunction maps the lens name to a column, reads that entry and falls back first to the
 * Default entry and then to built-in settings. Both steps build their keys through
 * GetDirectoryKey.
 */
namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    using AutoFunctionLibrarySem.AutoFunctions.Helpers;
    using AutoFunctionLibrarySem.Infrastructure.Logging;

    internal class AutoSourceTiltCreator : AutoFunctionCreator
    {
        /// <summary>
        /// Written only by Initialize, so every other member needs Initialize to have run.
        /// </summary>
        private LocalSettingsDirectory localSettings;
        private Fei.Applications.SAL.IMicroscope microscope;

        private string basicSettingsName = "LocalSettings_";

        /// <summary>
        /// Each name becomes a key and resource suffix, e.g. NiCol gives LocalSettings_NiCol.
        /// Default is the fallback for unknown lenses.
        /// </summary>
        private enum ColumnNames
        {
            ElStar,
            FEG,
            NiCol,
            Wolfram,
            Default
        }

        public override void Initialize(LocalSettingsDirectory settings, Fei.Applications.SAL.IMicroscope microscope)
        {
            this.microscope = microscope;
            localSettings = settings;

            InitColumnSettings();
        }

        public override string AutoFunctionClassName
        {
            get
            {
                return NamespaceHelper.GetSimpleName(typeof(AutoSourceTilt));
            }
        }


        /// <summary>
        /// Only missing keys are seeded, so entries that already exist in the directory are never
        /// overwritten here.
        /// </summary>
        private void InitColumnSettings()
        {
            string[] names = Enum.GetNames(typeof(ColumnNames));

            foreach (string name in names)
            {
                string resourceName = basicSettingsName + name;
                if (!localSettings.Contains(GetDirectoryKey(resourceName)))
                {
                    CopyDefaultSettings(resourceName);
                }
            }
        }

        /// <summary>
        /// A missing resource or bad XML is logged and swallowed. That key then stays absent, and
        /// CreateAutoFunction falls back to Default or to built-in settings.
        /// </summary>
        private void CopyDefaultSettings(string name)
        {
            try
            {
                using (var stream = GetType().Assembly.GetManifestResourceStream(GetResourceFilename(name)))
                {
                    XElement elem = XDocument.Load(stream).Root;
                    localSettings.Set(GetDirectoryKey(name), elem, true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Cannot copy default local settings for " + name);
            }
        }


        /// <summary>
        /// The resource name is the namespace of AutoSourceTiltLocalSettings, then the given name,
        /// then ".xml".
        /// </summary>
        private string GetResourceFilename(string name)
        {
            return typeof(LocalSettings.AutoSourceTiltLocalSettings).Namespace + "." + name + ".xml";
        }

        /// <summary>
        /// All column entries sit under one folder made from the simple namespace that
        /// NamespaceHelper returns plus "_1.1". Raising that suffix would leave older entries
        /// unread and trigger fresh seeding.
        /// </summary>
        private string GetDirectoryKey(string name)
        {
            string versionId = NamespaceHelper.GetSimpleNamespace(typeof(AutoSourceTilt)) + "_1.1";
            return versionId + "\\" + name;
        }

        /// <summary>
        /// A null microscope skips lens matching and goes straight to the Default entry.
        /// </summary>
        public override Interfaces.IAutoFunction CreateAutoFunction()
        {
            if (microscope != null)
            {
                string finalLens = microscope.InstrumentServices.InstrumentInfo.ElectronFinalLens;
                string col = null;

                // The match ignores case, so "ElStar" and "ELSTAR" both select ElStar. Any other
                // lens name leaves col null.
                if (finalLens.ToLower().Equals("nicole"))
                {
                    col = ColumnNames.NiCol.ToString();
                }
                else if (finalLens.ToLower().Equals("wolframoptics"))
                {
                    col = ColumnNames.Wolfram.ToString();
                }
                else if (finalLens.ToLower().Equals("fegoptics"))
                {
                    col = ColumnNames.FEG.ToString();
                }
                else if (finalLens.ToLower().Equals("elstar"))
                {
                    col = ColumnNames.ElStar.ToString();
                }

                if (col != null)
                {
                    XElement elem = localSettings.Get(GetDirectoryKey(basicSettingsName + col));
                    if (elem != null)
                    {
                        return new AutoSourceTilt(new LocalSettings.AutoSourceTiltLocalSettings(elem));
                    }
                }
            }

            // Used when there is no microscope, the lens is unknown or the column entry is
            // missing.
            XElement defaultElem = localSettings.Get(GetDirectoryKey(basicSettingsName + ColumnNames.Default.ToString()));
            if (defaultElem != null)
            {
                return new AutoSourceTilt(new LocalSettings.AutoSourceTiltLocalSettings(defaultElem));
            }

            // Last resort is the parameterless AutoSourceTiltLocalSettings, so a usable function
            // is still returned.
            Logger.Log(Infrastructure.Logging.Severity.Warning, "Cannot find local settings for AutoSourceTilt.");
            return new AutoSourceTilt(new LocalSettings.AutoSourceTiltLocalSettings());
        }
    }
}
