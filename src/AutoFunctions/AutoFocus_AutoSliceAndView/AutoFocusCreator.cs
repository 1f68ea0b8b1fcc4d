using System;
using System.Xml.Linq;
using System.IO;
using System.Reflection;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using Fei.Applications.SAL;
using AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView.LocalSettings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Infrastructure.Logging;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoFocus_AutoSliceAndView
{
    /// <summary>
    /// Builds AutoFocus instances from the column settings directory. Initialize must run before
    /// CreateAutoFunction, because that method reads the directory stored here.
    /// </summary>
    internal class AutoFocusCreator : AutoFunctionCreator
    {
        /// <summary>
        /// The column settings directory.
        /// </summary>
        private LocalSettingsDirectory columnSettings;

        /// <summary>
        /// The microscope.
        /// </summary>
        private IMicroscope microscope;

        /// <summary>
        /// The default local settings name
        /// </summary>
        string basicSettingsName = "LocalSettings";

        /// <summary>
        /// Initializes the specified settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="microscope">The microscope.</param>
        public override void Initialize(LocalSettingsDirectory settings, IMicroscope microscope)
        {
            this.microscope = microscope;
            this.columnSettings = settings;

            // Runs after both fields are assigned, because InitColumnSettings reads
            // columnSettings.
            InitColumnSettings();
        }

        /// <summary>
        /// Initializes the column settings.
        /// </summary>
        private void InitColumnSettings()
        {
            // Defaults are copied only when the key is absent, so an existing column entry is
            // never replaced by the embedded defaults.
            if (!this.columnSettings.Contains(GetDirectoryKey(basicSettingsName)))
                CopyDefaultSettings(basicSettingsName);
        }

        /// <summary>
        /// Copies the default settings.
        /// </summary>
        /// <param name="name">The name.</param>
        private void CopyDefaultSettings(string name)
        {
            try
            {
                // A missing resource or malformed XML makes the load throw. That exception is
                // logged below, and CreateAutoFunction then falls back to built-in defaults.
                using (Stream stream = this.GetType().Assembly.GetManifestResourceStream(GetResourceFilename(name)))
                {
                    XElement xElement = XDocument.Load(stream).Root;
                    this.columnSettings.Set(GetDirectoryKey(name), xElement, true);
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so Initialize still completes even when the
                // defaults cannot be seeded.
                Logger.LogException(ex, "Cannot copy default local settings for " + name);
            }
        }

        private string GetResourceFilename(string name) 
        {
            // With the default name, this gives the AutoFocusColumnSettings namespace followed by
            // ".LocalSettings.xml".
            return typeof(LocalSettings.AutoFocusColumnSettings).Namespace + "." + name + ".xml";
        }

        /// <summary>
        /// Gets the directory key.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>Directory key.</returns>
        private string GetDirectoryKey(string name)
        {
            // Gives a key of the form "<simple namespace of AutoFocus>\LocalSettings".
            return NamespaceHelper.GetSimpleNamespace(typeof(AutoFocus)) + @"\" + name;
        }

        /// <summary>
        /// Gets the name of the auto function's class.
        /// </summary>
        public override string AutoFunctionClassName
        {
            get { return NamespaceHelper.GetSimpleName(typeof(AutoFocus)); }
        }

        /// <summary>
        /// Creates the auto function.
        /// </summary>
        /// <returns></returns>
        public override IAutoFunction CreateAutoFunction()
        {
            XElement element = this.columnSettings.Get(GetDirectoryKey(basicSettingsName));
            // A null element means nothing is stored under the key. AutoFocus is still created,
            // using the parameterless settings.
            if (element != null)
                return new AutoFocus(new AutoFocusColumnSettings(element));
            else
            {
                Logger.Log(Severity.Warning, "Cannot find local settings for Autofocus.");
                return new AutoFocus(new AutoFocusColumnSettings());
            }
        }
    }
}
