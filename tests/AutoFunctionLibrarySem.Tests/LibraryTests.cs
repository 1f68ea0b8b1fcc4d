/*
 * Checks the library's catalogue and settings handling through a TestHost loaded with the
 * VolumeScope example. GetAutoFunctions must list the names defined in the XML, in the same order.
 * An unknown name must give null and a logged error. Settings must round trip through XML and come
 * back to their defaults on reset. Settings written under the invariant culture must read back the
 * same under a culture whose decimal separator is a comma.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Xunit;

namespace AutoFunctionLibrarySem.Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ListsEveryAutoFunctionItsXmlNames()
        {
            using (var host = new TestHost("AutoFocus_VolumeScope.xml"))
            {
                // The names come from the Name attribute of each AutoFunction element. Comparing
                // the two lists with Assert.Equal also compares their order.
                var names = host.Library.GetDefinedAutoFunctions().Elements("AutoFunction").Select(e => (string)e.Attribute("Name")).ToList();
                var listed = host.Library.GetAutoFunctions();
                Assert.Equal(names, listed.Select(d => d.Name).ToList());
                var focus = listed.Single(d => d.Name == "AutoFocus_VolumeScope");
                Assert.Equal(AutoFunctionType.Focus, focus.Type);
                Assert.Equal("VolumeScope", focus.Owner);
                Assert.False(string.IsNullOrEmpty(focus.Description));
                // Listing the functions must not log any error.
                Assert.DoesNotContain(host.Log, e => e.Severity == Severity.Error);
            }
        }

        [Fact]
        public void UnknownNameGivesNullAndAnError()
        {
            using (var host = new TestHost("AutoFocus_VolumeScope.xml"))
            {
                Assert.Null(host.Library.CreateAutoFunction("NoSuchAutoFunction"));
                Assert.Contains(host.Log, e => e.Severity == Severity.Error && e.Message.Contains("NoSuchAutoFunction"));
            }
        }

        [Fact]
        public void SettingsRoundTripThroughXmlAndResetBringsDefaultsBack()
        {
            using (var host = new TestHost("AutoFocus_VolumeScope.xml"))
            {
                var autoFunction = host.Library.CreateAutoFunction("AutoFocus_VolumeScope");
                var settings = (IXmlSettings)autoFunction.Settings;
                // The defaults are captured as text before anything changes, so the state after
                // ResetSettings can be compared string for string.
                var defaults = settings.WriteToXML("").ToString();

                var changed = XElement.Parse(defaults);
                // Only FrameCount changes. The rewritten XML must match exactly, so ReadFromXML
                // has to keep every other element as it was.
                changed.Element("FrameCount").Value = "3";
                settings.ReadFromXML(changed);
                Assert.Equal(changed.ToString(), settings.WriteToXML("").ToString());

                autoFunction.ResetSettings();
                // Settings is read again instead of reusing the old reference, so the check holds
                // whether the reset changes the object or replaces it.
                Assert.Equal(defaults, ((IXmlSettings)autoFunction.Settings).WriteToXML("").ToString());
            }
        }

        /// <summary>On a machine whose decimal separator is a comma, the settings read the same values.</summary>
        [Fact]
        public void SettingsReadTheSameUnderACommaDecimalCulture()
        {
            using (var host = new TestHost("AutoFocus_VolumeScope.xml"))
            {
                foreach (var description in host.Library.GetAutoFunctions())
                {
                    // The culture goes back to invariant at the top of each pass, because the
                    // previous pass left de-DE set.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                    // Functions whose settings are not IXmlSettings are skipped.
                    if (!(host.Library.CreateAutoFunction(description.Name).Settings is IXmlSettings settings))
                        continue;
                    var written = settings.WriteToXML("").ToString();
                    // Under de-DE the decimal separator is a comma, so a value written as "0,5" or
                    // parsed by the thread culture would make the strings differ.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    // A fresh instance created under de-DE must write the same defaults. It must
                    // also give the same text after reading the XML written under the invariant
                    // culture.
                    var read = (IXmlSettings)host.Library.CreateAutoFunction(description.Name).Settings;
                    Assert.Equal(written, read.WriteToXML("").ToString());
                    read.ReadFromXML(XElement.Parse(written));
                    Assert.Equal(written, read.WriteToXML("").ToString());
                }
            }
        }
    }
}
