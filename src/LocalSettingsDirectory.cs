/*
 * Keeps named XML settings in memory, keyed by each file's path relative to a root folder without
 * the .xml extension, and writes changed entries back to the same layout. Initialize must run
 * first: it creates the folder if needed, loads every .xml file beneath it, and marks the instance
 * usable even when loading failed part way. Contains, Get and Set throw InvalidOperationException
 * before that. Set replaces the cached root and by default saves it through TrySave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Logging;

namespace AutoFunctionLibrarySem
{
    class LocalSettingsDirectory
    {
        private bool isInitialized;
        readonly Dictionary<string, XElement> settingsXmlRoots = new Dictionary<string, XElement>();
        string settingsRootPath;

        public LocalSettingsDirectory()
        {
            isInitialized = false;
        }

        public void Initialize(string localSettingsRootPath)
        {
            try
            {
                settingsRootPath = localSettingsRootPath;

                // Create the directory if it does not exist
                if (!Directory.Exists(settingsRootPath))
                {
                    Directory.CreateDirectory(settingsRootPath);
                }

                // Load the individual files
                var xmlFilePaths = Directory.EnumerateFiles(settingsRootPath, "*.xml", SearchOption.AllDirectories);
                foreach (var xmlFilePath in xmlFilePaths)
                {
                    var extension = Path.GetExtension(xmlFilePath);
                    // Strips the root, the separator after it and the extension, so the root must
                    // not end in a separator. Example: root R and file R\sub\a.xml give the key
                    // sub\a.
                    var settingsId = xmlFilePath.Substring(settingsRootPath.Length + 1, xmlFilePath.Length - extension.Length - settingsRootPath.Length - 1);
                    XDocument xDoc;
                    using (var s = File.OpenRead(xmlFilePath)) xDoc = XDocument.Load(s);
                    // Any exception here, a duplicate key or malformed XML included, ends the
                    // loop, so later files are not loaded.
                    settingsXmlRoots.Add(settingsId, xDoc.Root);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Cannot enumerate autofunctions' local settings");
            }

            // Set even after a failure, so the instance is usable with whatever was loaded.
            isInitialized = true;
        }

        void ThrowIfNotInitialized()
        {
            if (!isInitialized)
            {
                var message = "Attempt to use an uninitialized instance of LocalSettingsDirectory.";
                Logger.Log(Severity.Error, message);
                throw new InvalidOperationException(message);
            }
        }

        public bool Contains(string name)
        {
            ThrowIfNotInitialized();

            return settingsXmlRoots.ContainsKey(name);
        }

        public XElement Get(string name)
        {
            ThrowIfNotInitialized();

            XElement result;
            // Keys are compared case-sensitively by the default comparer.
            if (settingsXmlRoots.TryGetValue(name, out result))
            {
                return result;
            }

            // A missing name gives null plus a warning; Contains checks without logging.
            Logger.Log(Severity.Warning, "Cannot find autofunction local settings " + name);
            return null;
        }

        /// <summary>
        /// Stores the local settings in a local hashtable and to a file
        /// </summary>
        public void Set(string name, XElement settings, bool writeToFile = true)
        {
            ThrowIfNotInitialized();

            // The cache is updated before any write, so it keeps the new value even if saving
            // fails.
            if (settingsXmlRoots.ContainsKey(name))
            {
                settingsXmlRoots[name] = settings;
            }
            else
            {
                settingsXmlRoots.Add(name, settings);
            }

            if (writeToFile)
            {
                TrySave(name, settings);
            }
        }

        void TrySave(string name, XElement settings)
        {
            try
            {
                // Concat path to file
                var filePath = Path.Combine(settingsRootPath, name + ".xml");

                // Create missing directories
                var directoryPath = Path.GetDirectoryName(filePath);
                // A name containing backslashes maps to a subfolder, matching the keys Initialize
                // builds, so missing folders are created first.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }


                // Write data to file
                var doc = new XDocument(settings);

                var xmlWriterSettings = new XmlWriterSettings();
                xmlWriterSettings.OmitXmlDeclaration = true;
                xmlWriterSettings.Indent = true;
                // File.Create truncates an existing file, so the previous settings are replaced in
                // full.
                using (var outputStream = File.Create(filePath))
                using (var writer = XmlWriter.Create(outputStream, xmlWriterSettings))
                {
                    doc.Save(writer);
                }
            }
            catch (Exception ex)
            {
                // Write failures are only logged and never reach the caller of Set.
                Logger.LogException(ex, "Cannot store autofunction local settings " + name);
            }
        }
    }
}
