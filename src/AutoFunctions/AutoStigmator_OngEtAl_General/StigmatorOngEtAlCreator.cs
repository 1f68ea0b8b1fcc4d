/*
 * Provides the factory that builds the stigmator auto function and keeps its per-column settings
 * in the local settings directory. Initialize stores the directory and, for every name in the
 * column enum, copies a missing entry from an XML resource embedded in the assembly.
 * CreateAutoFunction detects the column, retries that copy if the entry is still absent, and
 * builds StigmatorOngEtAl from the stored element. If no element is found, it logs a warning and
 * uses parameterless settings. Initialize must run first, because the directory field is only set
 * there.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General.LocalSettings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using Fei.Applications.SAL;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmator_OngEtAl_General
{
    /// <summary>
    /// Located through the auto function list; the constructor must stay public and parameterless.
    /// </summary>
    internal class StigmatorOngEtAlCreator : AutoFunctionCreator
    {
        /// <summary>
        /// The prefix plus a column enum name forms both the settings key and the embedded resource
        /// name, so the two lookups stay in step.
        /// </summary>
        private const string LocalSettingsNamePrefix = @"LocalSettings_";
        /// <summary>
        /// Stays null until Initialize runs; CreateAutoFunction and TryLoadDefaultSettings both
        /// read and write through it.
        /// </summary>
        private LocalSettingsDirectory columnSettingsDirectory;

        public StigmatorOngEtAlCreator() { }

        public override void Initialize(LocalSettingsDirectory localSettings, IMicroscope microscope)
        {
            // Assigned before InitColumnSettings because TryLoadDefaultSettings writes the seeded
            // entries into this field.
            columnSettingsDirectory = localSettings;

            InitColumnSettings();
        }

        public override string AutoFunctionClassName { get { return NamespaceHelper.GetSimpleName(typeof(StigmatorOngEtAl)); } }

        public override Interfaces.IAutoFunction CreateAutoFunction()
        {
            StigmatorOngEtAl.ElectronColumn detectedColumn = StigmatorOngEtAl.DetectElectronColumnType(null);
            // ToString of a defined enum value gives its name, so this key matches the one
            // InitColumnSettings seeded for the same column.
            string settingsName = LocalSettingsNamePrefix + detectedColumn.ToString();
            string settingsRelativePath = GetLocalSettingsRelativeDirectoryPath(settingsName);
            // Resources are only copied when the key is absent, so an entry already in the
            // directory is never replaced. A column whose resource failed during Initialize gets
            // one more attempt here.
            if (!columnSettingsDirectory.Contains(settingsRelativePath))
            {
                // If the settings are still not present, try to load them from embedded resources in the .dll file.
                TryLoadDefaultSettings(settingsName);
            }

            XElement autoStigmatorSettings = columnSettingsDirectory.Get(settingsRelativePath);
            // Null covers the case where neither the directory nor the resource supplied the
            // entry; the code then falls back to default settings rather than failing.
            if (autoStigmatorSettings != null)
            {
                Logger.Log(Severity.Info, $"AutoStigmator_OngEtAl_General: Using loaded settings for column {detectedColumn.ToString()}.");
                return new StigmatorOngEtAl(new AutoStigmatorLocalSettings(autoStigmatorSettings));
            }
            else
            {
                Logger.Log(Severity.Warning, $"AutoStigmator_OngEtAl_General: Cannot load settings for column {detectedColumn.ToString()}. Using default settings instead.");
                return new StigmatorOngEtAl(new AutoStigmatorLocalSettings());
            }
        }

        private void InitColumnSettings()
        {
            // Seeds one entry per enum name. For example, a column named X maps to the key
            // "AutoStigmator_OngEtAl_General\LocalSettings_X".
            foreach (string columnName in Enum.GetNames(typeof(StigmatorOngEtAl.ElectronColumn)))
            {
                string settingsName = LocalSettingsNamePrefix + columnName;
                string settingsRelativePath = GetLocalSettingsRelativeDirectoryPath(settingsName);
                if (!columnSettingsDirectory.Contains(settingsRelativePath))
                {
                    // If the settings are still not present, try to load them from embedded resources in the .dll file.
                    TryLoadDefaultSettings(settingsName);
                }
            }
        }

        private static string GetResourceFilename(string name)
        {
            // Resource names are taken from the namespace of AutoStigmatorLocalSettings. The
            // embedded XML files must therefore be named under that namespace, or every lookup
            // misses.
            string nameSpace = typeof(AutoStigmatorLocalSettings).Namespace;
            return nameSpace + "." + name + ".xml";
        }

        private static string GetLocalSettingsRelativeDirectoryPath(string settingsName)
        {
            return @"AutoStigmator_OngEtAl_General\" + settingsName;
        }

        private void TryLoadDefaultSettings(string settingsName)
        {
            try
            {
                string resourceFileName = GetResourceFilename(settingsName);
                // GetManifestResourceStream returns null for an unknown name. Loading from that
                // null stream throws, and the catch below handles it like any other load failure.
                using (Stream localSettingsStream = GetType().Assembly.GetManifestResourceStream(resourceFileName))
                {
                    // Load default settings document
                    var settingsDoc = XDocument.Load(localSettingsStream);
                    var autoStigmatorSettings = settingsDoc.Root;
                    // The root element is stored under the same relative path that Contains and
                    // Get use in this class.
                    string settingsRelativePath = GetLocalSettingsRelativeDirectoryPath(settingsName);
                    // Save default settings under expected path
                    columnSettingsDirectory.Set(settingsRelativePath, autoStigmatorSettings, true);
                }
            }
            catch (Exception ex)
            {
                // Default settings must always be present - the dll project cannot be compiled otherwise.
                Logger.LogException(ex, $"AutoStigmator_OngEtAl_General - cannot load default settings {settingsName}.");
            }
        }
    }
}
