/*
 * Runs auto functions from the command line against a simulated microscope whose state is loaded
 * from XML. After the options are parsed, the library is built on that microscope. With no name
 * given, it prints the library's auto functions. With a name, it creates that function, optionally
 * reads its settings from an XML file, and runs it. It prints the settings, progress, result and
 * the microscope state before and after the run. Logger messages go to the console, and an empty
 * message that carries an object is shown by reflection through Describe. Exit codes are 0 on
 * success or listing, 2 when the function is not created or its settings cannot be read from XML,
 * and 1 when the run throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using AutoFunctionLibrarySem;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Interfaces.Settings;
using FeiSdkStandIn;

/// <summary>
/// The host's part, as a microscope control program does it: builds the library on a microscope, lists the
/// auto functions, or creates one by name and runs it.
/// Usage: AutoFunctionHost.exe [--data DIR] [--microscope STATE.xml] [--settings SETTINGS.xml] [--diagnostics DIR] [NAME]
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Fixes number formatting, such as doubles and the progress percentage, so the console
        // output does not depend on the machine's locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        string data = "AutoFunctionData", state = null, settingsFile = null, diagnostics = null, name = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Each option takes the next argument through ++i; an option given as the last
                // argument indexes past the end of args and throws.
                case "--data": data = args[++i]; break;
                case "--microscope": state = args[++i]; break;
                case "--settings": settingsFile = args[++i]; break;
                case "--diagnostics": diagnostics = args[++i]; break;
                // Any argument that is not an option is the function name; with several, the last
                // one wins.
                default: name = args[i]; break;
            }
        }
        // Without --microscope, the state file is taken four folders above the executable's base
        // directory.
        if (state == null)
            state = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "AutoFocus_VolumeScope.xml");

        Logger.LogChanged += (sender, e) => Console.WriteLine($"[{e.Severity}] {(e.Message == "" && e.Object != null ? Describe(e.Object) : e.Message)}");
        var microscope = SimulatedMicroscope.Load(state);
        var library = new AutoFunctionLibrary(microscope, new SimulatedConnection(), data);

        // Listing is chosen only when no name was given; each function is printed on one
        // tab-separated line.
        if (name == null)
        {
            foreach (var description in library.GetAutoFunctions())
                Console.WriteLine($"{description.Name}\t{description.Type}\t{description.Owner}\t{description.Description}");
            return 0;
        }

        var autoFunction = library.CreateAutoFunction(name);
        if (autoFunction == null)
            return 2;
        // Settings that do not implement IXmlSettings make --settings an error (exit 2) and are
        // printed through Describe instead of as XML.
        var xmlSettings = autoFunction.Settings as IXmlSettings;
        if (settingsFile != null)
        {
            if (xmlSettings == null)
            {
                Console.WriteLine($"The settings of {name} are not read from XML.");
                return 2;
            }
            // The file is read before the settings are printed, so the printout shows the values
            // it loaded.
            xmlSettings.ReadFromXML(XDocument.Load(settingsFile).Root);
        }
        Console.WriteLine("Settings:");
        Console.WriteLine(xmlSettings != null ? xmlSettings.WriteToXML("").ToString() : Describe(autoFunction.Settings));
        Console.WriteLine("Microscope before the run:");
        Console.WriteLine(microscope.DescribeState());

        if (diagnostics != null)
        {
            // The library's DirUtils builds Windows paths, so under Mono the folder is made here.
            Directory.CreateDirectory(diagnostics);
            autoFunction.SetDiagnostics(6, diagnostics);
        }
        autoFunction.ProgressChanged += (sender, e) => Console.WriteLine($"Progress: {e.Progress:P0}");
        // Setting e.Cancel keeps the process alive on Ctrl+C, so Abort reaches the running
        // function and the finally block still prints the microscope state.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; autoFunction.Abort(); };
        try
        {
            var result = autoFunction.Start(0);
            Console.WriteLine("Result: " + result);
            var resultData = autoFunction.GetResultData();
            if (resultData != null)
                Console.WriteLine("Result data: " + Describe(resultData));
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("The auto function threw: " + ex);
            return 1;
        }
        finally
        {
            // Runs both after a result and after an exception, once the exit code has been chosen.
            Console.WriteLine("Microscope after the run:");
            Console.WriteLine(microscope.DescribeState());
        }
    }

    /// <summary>The public properties and fields of a result, settings or logged object, one a line.</summary>
    private static string Describe(object obj)
    {
        // Describe is only called with a non-null object; the logger handler checks e.Object
        // first, and a null would throw here.
        var text = obj.GetType().Name;
        foreach (var property in obj.GetType().GetProperties())
        {
            var value = property.GetValue(obj);
            // Dictionary properties are expanded one entry per line, with double[] values joined
            // by ", ", so per-key series are readable.
            if (value is System.Collections.IDictionary dictionary)
            {
                text += $"{Environment.NewLine}  {property.Name}:";
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                    text += $"{Environment.NewLine}    {entry.Key}: {(entry.Value is double[] values ? string.Join(", ", values) : entry.Value)}";
            }
            else text += $"{Environment.NewLine}  {property.Name}: {value}";
        }
        // Public fields follow all public properties.
        foreach (var field in obj.GetType().GetFields())
            text += $"{Environment.NewLine}  {field.Name}: {field.GetValue(obj)}";
        return text;
    }
}
