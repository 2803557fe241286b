/*
 * Plain holder for one event's full message text and the time it was written, starting as an empty
 * string and DateTime.MinValue until set.
 */
using System;

namespace QuaneVex.Agents.IntelRAIDStatusAgent
{
	class EventData
	{
		public string FullMsg
		{
			get
			{
				return fullMsg;
			}
			set
			{
				fullMsg = value;
			}
		}
		public System.DateTime EventWritten
		{
			get
			{
				return eventWritten;
			}
			set
			{
				eventWritten = value;
			}
		}

		private string fullMsg = string.Empty;
		private System.DateTime eventWritten = DateTime.MinValue;
	}
}
