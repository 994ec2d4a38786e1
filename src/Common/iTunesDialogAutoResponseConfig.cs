using System.Collections.Generic;
using System.Xml.Serialization;

namespace elnoTo.Common
{
	/// <summary>
	/// The answers to give to iTunes dialogs, read from an XML file by ITunesDialogAutoResponseLoader.
	/// </summary>
	[XmlRoot("iTunesDialogAutoResponseConfig")]
	public class iTunesDialogAutoResponseConfig
	{
		/// <summary>
		/// Serialised as AutoResponses/AutoResponse elements. The list starts empty, so a file
		/// without AutoResponses gives an empty list, not null.
		/// </summary>
		[XmlArray("AutoResponses")]
		[XmlArrayItem("AutoResponse")]
		public List<iTunesDialogAutoResponse> AutoResponses = new List<iTunesDialogAutoResponse>();
	}

	/// <summary>
	/// One answer: the button to press on a dialog whose text holds DialogText.
	/// </summary>
	public class iTunesDialogAutoResponse
	{
		[XmlAttribute]
		public string DialogText;

		[XmlAttribute]
		public string Button;

		public override string ToString()
		{
			// Example: DialogText Save? and Button OK give "Save?" -> OK.
			return "\"" + DialogText + "\" -> " + Button;
		}
	}
}
