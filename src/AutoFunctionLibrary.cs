/*
 * Builds a registry of autofunctions and hands out new instances by name. The constructor stores
 * the microscope and connection in SalAccess, loads local settings from the "Local Settings"
 * folder under the common data path, then reads the embedded XML list, where each entry gives a
 * description and a creator class found by reflection. An entry is kept only if its creator's
 * Initialize, which receives those settings and SalAccess.Get, does not throw, so settings and
 * SalAccess must be set up first. CreateAutoFunction looks up the stored creator and delegates to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AutoFunctionLibrarySem.AutoFunctions;
using AutoFunctionLibrarySem.Infrastructure;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Types;
using Fei.Applications.SAL;
using System.IO;

namespace AutoFunctionLibrarySem
{
    public class AutoFunctionLibrary
    {
        #region Constants
        private const string AutoFunctionListFileName = "AutoFunctionLibrary.xml";

        #endregion

        #region Fields

        private LocalSettingsDirectory localSettings;
        /// <summary>
        /// Holds only entries whose creator initialized without throwing; GetAutoFunctions and
        /// CreateAutoFunction see nothing else.
        /// </summary>
        private List<AutoFunctionRecord> arAutoFunctions;
        #endregion

        private class AutoFunctionRecord
        {

            public IAutoFunctionDescription Description { get; private set; }
            public AutoFunctionCreator Creator { get; private set; }

            /// <summary>
            /// The properties are set before the creator's Initialize runs; on an exception it logs
            /// and returns false, and the caller then drops the record.
            /// </summary>
            public bool Initialize(IAutoFunctionDescription description, AutoFunctionCreator creator, LocalSettingsDirectory localSettings)
            {
                Description = description;
                Creator = creator;
                try
                {
                    Creator.Initialize(localSettings, SalAccess.Get);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Failed to initialize creator of autofunction {0}.", description.Name);
                }

                return false;
            }
        }

        public string CommonDataDirectoryPath { get; private set; }


        public AutoFunctionLibrary(IMicroscope microscope, IConnection connection, string libraryCommonDataDirectoryPath)
        {
            // Must run before ReadAutoFunctions, because each creator's Initialize receives
            // SalAccess.Get.
            SalAccess.Initialize(microscope, connection);
            CommonDataDirectoryPath = libraryCommonDataDirectoryPath;
            string localSettingsDirectoryPath = Path.Combine(CommonDataDirectoryPath, "Local Settings");
            ReadSettings(localSettingsDirectoryPath);
            ReadAutoFunctions();
        }

        private void ReadSettings(string localSettingsDirectoryPath)
        {
            localSettings = new LocalSettingsDirectory();
            localSettings.Initialize(localSettingsDirectoryPath);
        }

        private void ReadAutoFunctions()
        {
            arAutoFunctions = new List<AutoFunctionRecord>();
            try
            {
                var xmlRoot = GetDefinedAutoFunctions();
                // Builds the XName from the enum member's name; element matching is by exact,
                // case-sensitive name.
                var autoFunctionNodeName = new XElement(AutoFunctionLibraryAttribute.AutoFunction.ToString()).Name;
                var xAutoFunctions = xmlRoot.Elements(autoFunctionNodeName);
                foreach (var xAutoFunction in xAutoFunctions)
                {
                    try
                    {
                        // Read the definition of an autofunction
                        var description = new AutoFunctionDescription();
                        // A missing attribute yields null and a NullReferenceException, an unknown
                        // type name an ArgumentException from Enum.Parse; either is caught below
                        // and only this entry is skipped.
                        description.Type = (AutoFunctionType)Enum.Parse(typeof(AutoFunctionType), xAutoFunction.Attribute(AutoFunctionLibraryAttribute.Type.ToString()).Value);
                        description.Owner = xAutoFunction.Attribute(AutoFunctionLibraryAttribute.Owner.ToString()).Value;
                        description.Name = xAutoFunction.Attribute(AutoFunctionLibraryAttribute.Name.ToString()).Value;
                        // Only a Description child is read; if several exist the last one wins,
                        // and with none Description stays null.
                        foreach (var xAutoFunctionElement in xAutoFunction.Elements())
                        {
                            // Read individual nodes of the description
                            if (xAutoFunctionElement.Name == AutoFunctionLibraryAttribute.Description.ToString())
                            {
                                description.Description = xAutoFunctionElement.Value.Trim();
                            }
                        }

                        // Load and instantiate the creator of the autofunction
                        var creatorClass = xAutoFunction.Attribute(AutoFunctionLibraryAttribute.CreatorClass.ToString()).Value;
                        // The type name is assembly-qualified: the namespace of AutoFunction<>, a
                        // dot, the CreatorClass attribute, then this assembly's name. Type.GetType
                        // returns null when nothing matches, which makes CreateInstance throw; the
                        // class also needs a public parameterless constructor and must derive from
                        // AutoFunctionCreator.
                        var creator =
                            (AutoFunctionCreator)
                                System.Activator.CreateInstance(Type.GetType(typeof(AutoFunction<>).Namespace + "." + creatorClass +
                                                                              ", " +
                                                                              typeof(AutoFunctionLibrary).Assembly.
                                                                                  GetName().Name));

                        description.ClassName = creator.AutoFunctionClassName;

                        var arAutoFunction = new AutoFunctionRecord();
                        if (arAutoFunction.Initialize(description, creator, localSettings))
                        {
                            arAutoFunctions.Add(arAutoFunction);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The entry's XML text goes into the log so the failing definition can be
                        // identified.
                        Logger.LogException(ex, "Failed to load autofunction {0}.", xAutoFunction);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the list itself cannot be read; the library then hosts no
                // autofunctions.
                Logger.LogException(ex, "Failed to parse AutoFunctionLibrary.xml");
            }
        }

        public List<IAutoFunctionDescription> GetAutoFunctions()
        {
            // A new list on each call, holding the same description objects.
            return arAutoFunctions.Select(ar => ar.Description).ToList();
        }

        public IAutoFunction CreateAutoFunction(string name)
        {
            // Exact, case-sensitive name match; with duplicate names the first loaded entry wins.
            var arAutoFunction = arAutoFunctions.Find(a => a.Description.Name == name);
            if (arAutoFunction != null)
            {
                try
                {
                    return arAutoFunction.Creator.CreateAutoFunction();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Failed to create autofunction {0}.", name);
                }
            }
            // Also reached after a creator throws above, so that case logs both messages and
            // returns null.
            Logger.Log(Severity.Error, "AFL doesn't host autofunction named " + name);
            return null;
        }

        public XElement GetDefinedAutoFunctions()
        {
            // The resource name is the assembly name, a dot and the file name; a missing resource
            // gives a null stream, which XDocument.Load rejects with an exception.
            using (var xmlStream = GetType().Assembly.GetManifestResourceStream(AssemblyName + "." + AutoFunctionListFileName))
            {
                return XDocument.Load(xmlStream).Root;
            }
        }

        private static string AssemblyName { get; } = typeof(AutoFunctionLibrary).Assembly.GetName().Name;
    }
}
