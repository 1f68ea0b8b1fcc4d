/*
 * Picks, seeds and saves per-optics local settings for the AutoStigmatorCentering auto function.
 * Initialize stores the microscope and settings directory, then fills the directory from embedded
 * XML resources for every known optics type that has no entry yet. CreateAutoFunction maps the
 * final-lens name to an optics name on each call and builds the auto function from the stored
 * settings, or from built-in defaults when none are found. SaveSettings writes back under the same
 * optics key. Initialize must run before the other calls, because they read both fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps.LocalSettings;
using AutoFunctionLibrarySem.AutoFunctions.Helpers;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Interfaces;
using Fei.Applications.SAL;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoStigmatorCentering_Maps
{
   internal class AutoStigmatorCenteringCreator : AutoFunctionCreator
   {
      private const string basicSettingsName = @"LocalSettings_";

      private enum KnownOpticsNames
      {
         ElStar, FEG, NiCol, Wolfram, Default
      }

      private LocalSettingsDirectory localSettings;
      private IMicroscope microscope;

      public override string AutoFunctionClassName
      {
         get { return NamespaceHelper.GetSimpleName(typeof(AutoStigmatorCentering)); }
      }

      /// <summary>
      /// The fields are set before InitOpticsSettings because GetOpticsName reads microscope and
      /// CopyDefaultSettings writes through localSettings.
      /// </summary>
      public override void Initialize(LocalSettingsDirectory settings, IMicroscope microscope)
      {
         this.microscope = microscope;
         localSettings = settings;
         InitOpticsSettings(settings);
      }

      public override IAutoFunction CreateAutoFunction()
      {
         var opticsName = GetOpticsName();

         // Key example: optics "FEG" gives settings name "LocalSettings_FEG" and the key "<simple
         // namespace>\LocalSettings_FEG".
         XElement xSettings = localSettings.Get(this.GetDirectoryKey(this.GetSettingsName(opticsName)));
         if (xSettings != null)
         {
            Logger.Log(Severity.Info, "AutoStigmatorCentering_Maps: Using local settings for " + opticsName + @".");

            return new AutoStigmatorCentering(new AutoStigmatorCenteringLocalSettings(xSettings, this));
         }
         else
         {
            Logger.Log(Severity.Warning, "AutoStigmatorCentering_Maps: Cannot find local settings for " + opticsName + @". Using defaults.");
            // The constructor without XML is used when the key is absent, for example after
            // CopyDefaultSettings failed for this optics name.
            return new AutoStigmatorCentering(new AutoStigmatorCenteringLocalSettings(this));
         }
      }

      internal bool SaveSettings(XElement xElement)
      {
         try
         {
            // The optics name is read again here, so the settings go under whatever key the
            // current lens maps to. Any exception is logged and turned into a false result.
            localSettings.Set(this.GetDirectoryKey(GetSettingsName(GetOpticsName())), xElement, true);
         }
         catch (Exception e)
         {
            Logger.LogException(e, "AutoStigmatorCentering_Maps: Could not save local settings.");
            return false;
         }
         return true;
      }

      private void InitOpticsSettings(LocalSettingsDirectory settings)
      {
         string opticsName = GetOpticsName();
         // Seeds an entry for each enum name, including Default, not only for the current optics.
         // Existing entries are left untouched, so saved settings survive a later Initialize.
         List<string> defaultNames = Enum.GetNames(typeof(KnownOpticsNames)).ToList();
         if (!defaultNames.Contains(opticsName))
         {
            defaultNames.Add(opticsName);
         }

         foreach (string knownOpticsName in defaultNames)
         {
            string settingsName = GetSettingsName(knownOpticsName);
            if (!localSettings.Contains(GetDirectoryKey(settingsName)))
            {
               CopyDefaultSettings(knownOpticsName);
            }
         }
      }

      private void CopyDefaultSettings(string opticsName)
      {
         try
         {
            string settingsName = GetSettingsName(opticsName);
            string resourceFilename = GetResourceFilename(settingsName);

            string[] resourceNames = GetType().Assembly.GetManifestResourceNames();
            // A missing resource falls back to the Default XML, but the result is still stored
            // under the requested optics key.
            if (Array.IndexOf(resourceNames, resourceFilename) < 0)
            {
               //Take the default one instead:
               resourceFilename = GetResourceFilename(GetSettingsName(KnownOpticsNames.Default.ToString()));
            }

            using (Stream stream = GetType().Assembly.GetManifestResourceStream(resourceFilename))
            {
               if (stream != null)
               {
                  XElement xElement = XDocument.Load(stream).Root;
                  localSettings.Set(GetDirectoryKey(settingsName), xElement, true);
               }
               else
               {
                  Logger.Log(Severity.Warning, "AutoStigmatorCentering_Maps: Local settings for " + resourceFilename + " not available.");
               }
            }
         }
         catch (Exception e)
         {
            Logger.LogException(e, "AutoStigmatorCentering_Maps: Cannot copy default local settings for " + opticsName);
         }
      }

      private string GetResourceFilename(string name)
      {
         // Embedded resource names take the form "<settings class
         // namespace>.LocalSettings_<optics>.xml".
         return typeof(AutoStigmatorCenteringLocalSettings).Namespace + "." + name + ".xml";
      }

      private string GetDirectoryKey(string name)
      {
         return NamespaceHelper.GetSimpleNamespace(typeof(AutoStigmatorCentering)) + @"\" + name;
      }

      private string GetSettingsName(string name)
      {
         return basicSettingsName + name;
      }

      private string GetOpticsName()
      {
         // The null-conditional covers only microscope. With no microscope, the name is null and
         // the result is Default.
         var name = microscope?.InstrumentServices.InstrumentInfo.ElectronFinalLens;

         Logger.Log(Severity.Info, "AutoStigmatorCentering_Maps - Read optics: " + name);

         if (name != null)
         {
            // The checks are case-insensitive and run in this order, so a name that contains both
            // "nicol" and "feg" maps to NiCol. A name that matches none of them maps to Default.
            if (name.ToLowerInvariant().Contains("nicol"))
            {
               return KnownOpticsNames.NiCol.ToString();
            }
            if (name.ToLowerInvariant().Contains("wolfram"))
            {
               return KnownOpticsNames.Wolfram.ToString();
            }
            if (name.ToLowerInvariant().Contains("feg"))
            {
               return KnownOpticsNames.FEG.ToString();
            }
            if (name.ToLowerInvariant().Contains("elstar"))
            {
               return KnownOpticsNames.ElStar.ToString();
            }
         }

         return KnownOpticsNames.Default.ToString();
      }
   }
}
