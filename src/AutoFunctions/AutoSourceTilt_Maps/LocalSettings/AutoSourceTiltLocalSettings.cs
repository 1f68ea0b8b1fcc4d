/*
 * Holds the tuning settings for the automatic source-tilt function and a per-zoom table of
 * crossover cross positions. The settings carry defaults and can be round-tripped through XML or
 * copied from another settings object. The XElement constructor first applies the XML, then reads
 * two registry strings. It uses the primary string, or the default string when the primary is
 * empty, parses it into zoom/x/y triples and sorts them by zoom. GetCrossOverCrossPosition then
 * looks up that table. CopyFrom copies only the settings properties, while the copy constructor
 * also deep-copies the table when its source is this concrete class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using AutoFunctionLibrarySem.Infrastructure.Logging;
using AutoFunctionLibrarySem.Infrastructure.Structures;
using AutoFunctionLibrarySem.Interfaces.LocalSettings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Microsoft.Win32;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.LocalSettings
{
	public class AutoSourceTiltLocalSettings: IAutoSourceTiltLocalSettings
	{
		public AutoFunctionType Type { get { return AutoFunctionType.SourceTilt; } }

		public double GaussSigma { get; set; } = 12.0;
		public bool WorkOnThresholdedImage { get; set; } = true;
		public int GainAndOffsetInitializationMaxIterations { get; set; } = 2; 
		public double FailingGain { get; set; } = 100;
		public double FailingOffset { get; set; } = 41; 
		public int GainAndOffsetCorrectionMaxIterationsForETD { get; set; } = 3;
		/// <summary>
		/// Unlike its neighbours this has no initializer, so it stays 0 unless XML or CopyFrom sets
		/// it.
		/// </summary>
		public int GainAndOffsetCorrectionMaxIterations { get; set; }
		public double GainLoweringStepPct { get; set; } = 0.12;
		public double GainCorrectionAllowedCenterChangePct { get; set; } = 0.1;
		public double SpotFlatnessForGainLowering { get; set; } = 0.5;
		public double InitialCrossOverZoom { get; set; } = 0.5;
		public IDoublePair CrossOverSizeMin { get; set; } = new DoublePair(25, 25);
		public IDoublePair CrossOverSizeMax { get; set; } = new DoublePair(300, 300);
		public double MinimalZoomLimitsAvailableSpacePct { get; set; } = 0.1;
		public IDoublePair Target { get; set; } = new DoublePair(0.5, 0.5);
		public int MaxIterations { get; set; } = 15;
		public double BaseSourceTiltStep { get; set; } = 0.001;
		public IDoublePair PositiveImageShiftToSourceTiltShiftDirection { get; set; } = new DoublePair(1, -1);
		public int OpticsClipRepeatCount { get; set; } = 3;
		public double OpticsClipRepeatPctChange { get; set; } = 0.63;
		public bool RepeatWhenUnreliable { get; set; } = true;
		public int MinimalSpotThreshold { get; set; } = 128;

        /// <summary>
        /// Raw registry text after its two-character prefix; stays empty when a key is missing or
        /// reading failed.
        /// </summary>
        string crossOverPositionsUserData = string.Empty;
        string crossOverDefaultPositionsUserData = string.Empty; 
        /// <summary>
        /// Kept sorted by ascending zoom after parsing, which the first-match lookup in
        /// GetCrossOverCrossPosition relies on.
        /// </summary>
        List<CrossOverPosition> crossOverPositionsPerZoom = new List<CrossOverPosition>();

        /// <summary>
        /// Leaves the crossover table empty, so every zoom looks up to the centre (0.5, 0.5).
        /// </summary>
        public AutoSourceTiltLocalSettings()
		{ }

		/// <summary>
		/// Crossover positions are read here; the copy constructor copies them from a source of
		/// this type.
		/// </summary>
		public AutoSourceTiltLocalSettings(XElement xElement) : this()
		{
			ReadFromXML(xElement);
            // Registry errors are logged and swallowed inside, but a position string whose token
            // count is not a multiple of three throws out of this constructor.
            ReadCrossOverConfiguration();
        }

		public AutoSourceTiltLocalSettings(IAutoSourceTiltLocalSettings source)
		{
			CopyFrom(source);
			// Each entry gets a new DoublePair so the two objects never share a position. For a
			// source that is only the interface, the table stays empty.
			if (source is AutoSourceTiltLocalSettings other)
				crossOverPositionsPerZoom = other.crossOverPositionsPerZoom.Select(p => new CrossOverPosition() { Zoom = p.Zoom, Position = new DoublePair(p.Position) }).ToList();
		}

		/// <summary>
		/// Returns false and changes nothing when the source is not an
		/// IAutoSourceTiltLocalSettings. Pair properties are rebuilt rather than shared. The
		/// crossover table and raw registry strings are left untouched.
		/// </summary>
		public bool CopyFrom(ILocalSettings source)
		{
			if (source is IAutoSourceTiltLocalSettings src)
			{
				GaussSigma = src.GaussSigma;
				WorkOnThresholdedImage = src.WorkOnThresholdedImage;
				GainAndOffsetInitializationMaxIterations = src.GainAndOffsetInitializationMaxIterations;
				FailingGain = src.FailingGain;
				FailingOffset = src.FailingOffset;
				GainAndOffsetCorrectionMaxIterationsForETD = src.GainAndOffsetCorrectionMaxIterationsForETD;
				GainAndOffsetCorrectionMaxIterations = src.GainAndOffsetCorrectionMaxIterations;
				GainLoweringStepPct = src.GainLoweringStepPct;
				GainCorrectionAllowedCenterChangePct = src.GainCorrectionAllowedCenterChangePct;
				SpotFlatnessForGainLowering = src.SpotFlatnessForGainLowering;
				InitialCrossOverZoom = src.InitialCrossOverZoom;
				CrossOverSizeMin = new DoublePair(src.CrossOverSizeMin);
				CrossOverSizeMax = new DoublePair(src.CrossOverSizeMax);
				MinimalZoomLimitsAvailableSpacePct = src.MinimalZoomLimitsAvailableSpacePct;
				Target = new DoublePair(src.Target);
				MaxIterations = src.MaxIterations;
				BaseSourceTiltStep = src.BaseSourceTiltStep;
				PositiveImageShiftToSourceTiltShiftDirection = new DoublePair(src.PositiveImageShiftToSourceTiltShiftDirection);
				OpticsClipRepeatCount = src.OpticsClipRepeatCount;
				OpticsClipRepeatPctChange = src.OpticsClipRepeatPctChange;
				RepeatWhenUnreliable = src.RepeatWhenUnreliable;
				MinimalSpotThreshold = src.MinimalSpotThreshold;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Each element is optional: a missing one keeps the current value. A present but malformed
		/// value throws from Parse, leaving earlier properties already overwritten. Doubles are
		/// parsed with the invariant culture, matching what WriteToXML writes.
		/// </summary>
		public void ReadFromXML(XElement xElement)
		{
			if (xElement.Element("GaussSigma") is XElement gaussSigma)
			{
				GaussSigma = double.Parse(gaussSigma.Value, CultureInfo.InvariantCulture);
			}

			if (xElement.Element("WorkOnThresholdedImage") is XElement workOnThresholdedImage)
			{
				WorkOnThresholdedImage = bool.Parse(workOnThresholdedImage.Value);
			}

			if (xElement.Element("GainAndOffsetInitializationMaxIterations") is XElement gainAndOffsetInitializationMaxIterations)
			{
				GainAndOffsetInitializationMaxIterations = int.Parse(gainAndOffsetInitializationMaxIterations.Value);
			}

			if (xElement.Element("FailingGain") is XElement failingGain)
			{
				FailingGain = double.Parse(failingGain.Value, CultureInfo.InvariantCulture);
			}

			if (xElement.Element("FailingOffset") is XElement failingOffset)
			{
				FailingOffset = double.Parse(failingOffset.Value, CultureInfo.InvariantCulture);
			}

			if (xElement.Element("GainAndOffsetCorrectionMaxIterationsForETD") is XElement gainAndOffsetCorrectionMaxIterationsForETD)
			{
				GainAndOffsetCorrectionMaxIterationsForETD = int.Parse(gainAndOffsetCorrectionMaxIterationsForETD.Value);
			}

			if (xElement.Element("GainAndOffsetCorrectionMaxIterations") is XElement gainAndOffsetCorrectionMaxIterations)
			{
				GainAndOffsetCorrectionMaxIterations = int.Parse(gainAndOffsetCorrectionMaxIterations.Value);
			}

			if (xElement.Element("GainLoweringStepPct") is XElement gainLoweringStepPct)
			{
				GainLoweringStepPct = double.Parse(gainLoweringStepPct.Value, CultureInfo.InvariantCulture);
			}
			
			if (xElement.Element("GainCorrectionAllowedCenterChangePct") is XElement gainCorrectionAllowedCenterChangePct)
			{
				GainCorrectionAllowedCenterChangePct = double.Parse(gainCorrectionAllowedCenterChangePct.Value, CultureInfo.InvariantCulture);
			}
			
			if (xElement.Element("SpotFlatnessForGainLowering") is XElement spotFlatnessForGainLowering)
			{
				SpotFlatnessForGainLowering = double.Parse(spotFlatnessForGainLowering.Value, CultureInfo.InvariantCulture);
			}
			
			if (xElement.Element("InitialCrossOverZoom") is XElement initialCrossOverZoom)
			{
				InitialCrossOverZoom = double.Parse(initialCrossOverZoom.Value, CultureInfo.InvariantCulture);
			}
			
			if (xElement.Element("CrossOverSizeMin") is XElement crossOverSizeMin)
			{
				CrossOverSizeMin = new DoublePair(crossOverSizeMin);
			}

			if (xElement.Element("CrossOverSizeMax") is XElement crossOverSizeMax)
			{
				CrossOverSizeMax = new DoublePair(crossOverSizeMax);
			}
			
			if (xElement.Element("MinimalZoomLimitsAvailableSpacePct") is XElement minimalZoomLimitsAvailableSpacePct)
			{
				MinimalZoomLimitsAvailableSpacePct = double.Parse(minimalZoomLimitsAvailableSpacePct.Value, CultureInfo.InvariantCulture);
			}

			if (xElement.Element("Target") is XElement target)
			{
				Target = new DoublePair(target);
			}

			if (xElement.Element("MaxIterations") is XElement maxIterations)
			{
				MaxIterations = int.Parse(maxIterations.Value);
			}

			if (xElement.Element("BaseSourceTiltStep") is XElement baseSourceTiltStep)
			{
				BaseSourceTiltStep = double.Parse(baseSourceTiltStep.Value, CultureInfo.InvariantCulture);
			}

			if (xElement.Element("PositiveImageShiftToSourceTiltShiftDirection") is XElement positiveImageShiftToSourceTiltShiftDirection)
			{
				PositiveImageShiftToSourceTiltShiftDirection = new DoublePair(positiveImageShiftToSourceTiltShiftDirection);
			}

			if (xElement.Element("OpticsClipRepeatCount") is XElement opticsClipRepeatCount)
			{
				OpticsClipRepeatCount = int.Parse(opticsClipRepeatCount.Value);
			}

			if (xElement.Element("OpticsClipRepeatPctChange") is XElement opticsClipRepeatPctChange)
			{
				OpticsClipRepeatPctChange = double.Parse(opticsClipRepeatPctChange.Value, CultureInfo.InvariantCulture);
			}

			if (xElement.Element("RepeatWhenUnreliable") is XElement repeatWhenUnreliable)
			{
				RepeatWhenUnreliable = bool.Parse(repeatWhenUnreliable.Value);
			}

            if (xElement.Element("MinimalSpotThreshold") is XElement minimalSpotThreshold)
            {
                MinimalSpotThreshold = int.Parse(minimalSpotThreshold.Value);
            }
        }
		public XElement WriteToXML(string elementName)
		{
			// An empty name falls back to the class name. The Version attribute is written but
			// ReadFromXML does not check it. The crossover table is not written; it comes only
			// from the registry. LINQ to XML formats numbers and booleans culture-invariantly,
			// which the invariant parsing and bool.Parse on read accept.
			return new XElement(elementName == "" ? "AutoSourceTiltLocalSettings" : elementName,
				new XAttribute("Version", "1"),
				new XElement("GaussSigma", GaussSigma),
				new XElement("WorkOnThresholdedImage", WorkOnThresholdedImage),
				new XElement("GainAndOffsetInitializationMaxIterations", GainAndOffsetInitializationMaxIterations),
				new XElement("FailingGain", FailingGain),
				new XElement("FailingOffset", FailingOffset),
				new XElement("GainAndOffsetCorrectionMaxIterationsForETD", GainAndOffsetCorrectionMaxIterationsForETD),
				new XElement("GainAndOffsetCorrectionMaxIterations", GainAndOffsetCorrectionMaxIterations),
				new XElement("GainLoweringStepPct", GainLoweringStepPct),
				new XElement("GainCorrectionAllowedCenterChangePct", GainCorrectionAllowedCenterChangePct),
				new XElement("SpotFlatnessForGainLowering", SpotFlatnessForGainLowering),
				new XElement("InitialCrossOverZoom", InitialCrossOverZoom),
				CrossOverSizeMin.WriteToXML("CrossOverSizeMin"),
				CrossOverSizeMax.WriteToXML("CrossOverSizeMax"),
				new XElement("MinimalZoomLimitsAvailableSpacePct", MinimalZoomLimitsAvailableSpacePct),
				Target.WriteToXML("Target"),
				new XElement("MaxIterations", MaxIterations),
				new XElement("BaseSourceTiltStep", BaseSourceTiltStep),
				PositiveImageShiftToSourceTiltShiftDirection.WriteToXML("PositiveImageShiftToSourceTiltShiftDirection"),
				new XElement("OpticsClipRepeatCount", OpticsClipRepeatCount),
				new XElement("OpticsClipRepeatPctChange", OpticsClipRepeatPctChange),
				new XElement("RepeatWhenUnreliable", RepeatWhenUnreliable),
				new XElement("MinimalSpotThreshold", MinimalSpotThreshold)
			);
		}


        /// <summary>
        /// Fills the two raw strings from the registry and then rebuilds the table. The parse runs
        /// after the try/catch, so it also happens when reading failed; with both strings empty, it
        /// just clears the table.
        /// </summary>
        private void ReadCrossOverConfiguration()
        {
            // Always opens the 64-bit view of the local machine hive, whatever the bitness of the
            // process.
            var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            try
            {
                const string crossOverCrossPositionUserDataKey = @"SOFTWARE\RENDARIO\BrickBox\userdata\RendarioMicroscope\System\BhvSessionManager\BhvSessionManagerMgr\UserData\CrossOverCrossPosition";
                // A missing subkey leaves the field as it was. Both keys are read independently,
                // so the default is loaded even when the primary exists.
                using (RegistryKey userDataKey = baseKey.OpenSubKey(crossOverCrossPositionUserDataKey))
                {
                    if (userDataKey != null)
                    {
                        // the first two chars contain encoding, 'L ' encodes string
                        crossOverPositionsUserData = ((string)userDataKey.GetValue("Value")).Substring(2);
                    }
                }

                const string crossOverCrossPositionDefaultUserDataKey = @"SOFTWARE\RENDARIO\BrickBox\userdata\RendarioMicroscope\System\BhvSessionManager\BhvSessionManagerMgr\UserData\CrossOverCrossPosition_Default";
                using (RegistryKey userDataKey = baseKey.OpenSubKey(crossOverCrossPositionDefaultUserDataKey))
                {
                    if (userDataKey != null)
                    {
                        // the first two chars contain encoding, 'L ' encodes string
                        crossOverDefaultPositionsUserData = ((string)userDataKey.GetValue("Value")).Substring(2);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Could not read crossover cross position from registry.");
            }

            var positionsUserData = GetPositionsStringFromUserData();
            ParseCrossOverPositions(positionsUserData);
        }

        /// <summary>
        /// The first entry whose zoom is greater than or equal to the requested zoom wins. With
        /// stored zooms 1, 5 and 10, zoom 3 gives the 5 entry and zoom 5 gives the 5 entry. Zoom 12
        /// finds nothing and returns (0.5, 0.5). The stored DoublePair instance itself is returned.
        /// </summary>
        public DoublePair GetCrossOverCrossPosition(double zoom)
        {
            var position = new DoublePair(0.5, 0.5);
            // position is set per zoom in increasing-zoom order
            var zoomMatch = crossOverPositionsPerZoom.FirstOrDefault(pos => zoom.CompareTo(pos.Zoom) <= 0);
            if (zoomMatch != null)
            {
                position = zoomMatch.Position;
            }
            // if we didn't find a match, take the default position

            return position;
        }

        /// <summary>
        /// Falls back only on null or empty. A whitespace-only primary string is kept and parses to
        /// an empty table, so the default is not used.
        /// </summary>
        private string GetPositionsStringFromUserData()
        {
            string positionsString = crossOverPositionsUserData;

            // if the first option is empty, then take the default one
            if (string.IsNullOrEmpty(positionsString))
                positionsString = crossOverDefaultPositionsUserData;

            return positionsString;
        }

        /// <summary>
        /// Clearing first makes each call replace the table instead of appending to it. Null or
        /// empty input leaves it empty.
        /// </summary>
        private void ParseCrossOverPositions(string positionsString)
        {
            this.crossOverPositionsPerZoom.Clear();
            if (!string.IsNullOrEmpty(positionsString))
            {
                // Runs of spaces produce empty tokens, which are dropped. For example, "1 0.4 0.6
                // 5 0.5 0.5" yields six tokens and therefore two positions.
                var posTokens = positionsString.Split(' ').Where(token => !string.IsNullOrWhiteSpace(token)).ToArray();
                if (posTokens.Length % 3 != 0)
                {
                    throw new Exception("Invalid cross over positions stored in user data: '" + positionsString + "'");
                }

                int nrPos = posTokens.Length / 3;
                for (int i = 0; i < nrPos; ++i)
                {
                    // Tokens are read in groups of three as zoom, x, y, using the current culture
                    // rather than the invariant one used for the XML settings.
                    var zoom = double.Parse(posTokens[i * 3]);
                    var x = double.Parse(posTokens[i * 3 + 1]);
                    var y = double.Parse(posTokens[i * 3 + 2]);
                    crossOverPositionsPerZoom.Add(new CrossOverPosition() { Zoom = zoom, Position = new DoublePair(x, y) });
                }

                // Input may list zooms in any order; sorting here is what makes the first-match
                // lookup pick the smallest zoom at or above the request.
                crossOverPositionsPerZoom.Sort((a, b) => a.Zoom.CompareTo(b.Zoom));
            }
        }
    }

    /// <summary>
    /// One row of the crossover table: a zoom and the cross position used up to that zoom.
    /// </summary>
    class CrossOverPosition
    {
        public double Zoom { get; set; }

        public DoublePair Position { get; set; }


    }
}
