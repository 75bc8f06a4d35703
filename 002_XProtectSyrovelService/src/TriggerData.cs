using System;

namespace XProtectSyrovelService
{
	public class TriggerData
	{
		private int _status = 0;

		public string ServerName { get; set; }
		public string StatusTime { get; set; }
		public string Details { get; set; }
		
		public string ItemColor
		{
			get
			{
				// Only a negative status shows Black.
				if (_status < 0)
					return "Black";
				else if (_status == 0)
					return "Green";
				else
					return "Red";
			}
		}

		/// <summary>
		/// Reads as the texts of the set bits, highest first, each followed by a space: "6" gives
		/// the camera text, then the soft text. The setter parses an integer, and unparsable input
		/// leaves 0, the OK text.
		/// </summary>
		public string StatusString
		{
			get
			{
				if (_status < 0)
					return _UNKNOWN;
				string text = string.Empty;
				if ((_status & 8) == 8)
					text += _DISK + " ";
				if ((_status & 4) == 4)
					text += _CAM + " ";
				if ((_status & 2) == 2)
					text += _SOFT + " ";
				if ((_status & 1) == 1)
					text += _HARD + " ";
				if (!string.IsNullOrEmpty(text))
					return text;
				return _OK;
			}
			set
			{
				int.TryParse(value, out _status);
			}
		}

		public TriggerData()
		{
			// Local time at construction.
			this.StatusTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}

		private string _UNKNOWN = "Please wait...";
		private string _OK = "No fatal errors detected.";
		private string _HARD = "Computer does not respond.";
		private string _SOFT = "XProtect Server does not respond.";
		private string _CAM = "One or more cameras are out of order.";	
		private string _DISK = "Disk for recording video is full or defect.";
	}
}
