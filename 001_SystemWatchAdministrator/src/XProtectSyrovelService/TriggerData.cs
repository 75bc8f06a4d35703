/*
 * Holds one server's status entry for display. The status arrives as text through `StatusString`,
 * is stored as bit flags, and is read back as a color name and as translated failure words. The
 * time of creation is stamped as local time text. The resource strings are read when each instance
 * is built.
 */
using System;

namespace XProtectSyrovelService
{
    public class TriggerData
    {
        /// <summary>
        /// These are bit flags: 8 disk, 4 camera, 2 software, 1 hardware, as Trigger's pins; a
        /// negative value is unknown. For example, 12 lists disk and camera failures.
        /// </summary>
        private int _status;
        public string ServerName { get; set; }
        public string StatusTime { get; set; }
        public string Details { get; set; }

        /// <summary>
        /// A negative status gives black, zero gives green and any other value gives red.
        /// </summary>
        public string ItemColor
        {
            get
            {
                if (_status < 0)
                    return "Black";
                else if (_status == 0)
                    return "Green";
                else
                    return "Red";
            }
        }
        public string StatusString
        {
            get
            {
                if (_status < 0)
                    return _UNKNOWN;
                else
                {
                    // Words are added in disk, camera, software, hardware order, each followed by
                    // a space. For example, 12 gives the disk and camera words with a trailing
                    // space.
                    string status = string.Empty;
                    if ((_status & 8) == 8)
                        status = status + _DISK + " ";
                    if ((_status & 4) == 4)
                        status = status + _CAM + " ";
                    if ((_status & 2) == 2)
                        status = status + _SOFT + " ";
                    if ((_status & 1) == 1)
                        status = status + _HARD + " ";
                    // A positive status with none of the four bits set, such as 16, shows the OK
                    // text while the color stays red.
                    if (!string.IsNullOrEmpty(status))
                        return status;
                    else
                        return _OK;
                }
            }
            set
            {
                // Text that does not parse leaves the status at 0, so it shows as OK and green.
                int.TryParse(value, out _status);
            }
        }
        private string _UNKNOWN = SystemWatchAdministrator.Properties.Resources.StatusUnknown;
        private string _OK = SystemWatchAdministrator.Properties.Resources.StatusOK;
        private string _HARD = SystemWatchAdministrator.Properties.Resources.StatusHardwareFailure;
        private string _SOFT = SystemWatchAdministrator.Properties.Resources.StatusSoftwareFailure;
        private string _CAM = SystemWatchAdministrator.Properties.Resources.StatusCameraFailure;
        private string _DISK = SystemWatchAdministrator.Properties.Resources.StatusDiskFailure;

        public TriggerData()
        {
            // The time is local, with a 24-hour clock and no time zone.
            StatusTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
