/*
 * Settings for one monitored server, stored as one element of the configuration XML. XmlSerializer
 * needs the public parameterless constructor and the settable properties. At service start each
 * set becomes one Trigger with its observers.
 */
namespace XProtectSyrovelService
{
    public class PropertySet
    {
        public string ServerAddress { get; set; }
        public int PollingIntervalSeconds { get; set; }
        public int RepetitionsNeeded { get; set; }
        public bool TriggerAdamBox { get; set; }
        public string AdamBoxAddress { get; set; }
        public int AdamBoxPort { get; set; }
		public bool TriggerSyslogServer { get; set; }
		public string SyslogServerAddress { get; set; }
		public int SyslogServerPort { get; set; }

		public PropertySet() { }
    }
}
