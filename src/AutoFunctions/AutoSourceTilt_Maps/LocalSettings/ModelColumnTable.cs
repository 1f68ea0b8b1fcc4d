/*
 * Maps model names, lowercased, to column names, loaded from and written as Item elements with
 * Model and Column attributes, and looked up by substring match.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AutoFunctionLibrarySem.AutoFunctions.AutoSourceTilt_Maps.LocalSettings
{
	class ModelColumnTable
	{
		Dictionary<string, string> model2Column = new Dictionary<string, string>();

		public ModelColumnTable()
		{ }

		public ModelColumnTable(XElement xElement)
		{
			ReadFromXML(xElement);
		}

		public void ReadFromXML(XElement xElement)
		{
			// Replaces the whole map. Two items whose models match ignoring case make ToDictionary
			// throw.
			model2Column = xElement.Descendants("Item").ToDictionary(x => ((string)x.Attribute("Model")).ToLowerInvariant(), x => (string)x.Attribute("Column"));
		}

		public XElement WriteToXML(string elementName)
		{
			return new XElement(elementName == "" ? "ModelColumnTable" : elementName,
				new XAttribute("Version", "1"),
				model2Column.Select(x => new XElement("Item",
					new XAttribute("Model", x.Key),
					new XAttribute("Column", x.Value))));

		}

		/// <summary>
		/// Returns the column of the first entry in enumeration order whose key occurs in the
		/// lowercased model, e.g. key "ab" matches "XABZ", or null when none does.
		/// </summary>
		public string GetColumn(string model)
		{
			model = model.ToLowerInvariant();
			foreach (var kvp in model2Column)
				if (model.Contains(kvp.Key))
					return kvp.Value;

			return null;
		}

		public IEnumerable<string> GetAllColumns()
		{
			return model2Column.Values.Distinct();
		}
	}
}
