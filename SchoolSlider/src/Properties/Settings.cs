namespace SchoolSlider.Properties
{
    /// <summary>
    /// User-scoped settings: the last course selection and the activation key. Save() keeps them
    /// for the next start.
    /// </summary>
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The selection map written by DBClassPacked.saveMapSelection.
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string CourseIndexesMap
        {
            get { return (string)this["CourseIndexesMap"]; }
            set { this["CourseIndexesMap"] = value; }
        }

        /// <summary>
        /// The index of the open course among the top-level courses; -1 when none is open.
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("-1")]
        public int CourseIndex
        {
            get { return (int)this["CourseIndex"]; }
            set { this["CourseIndex"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string SerialKey
        {
            get { return (string)this["SerialKey"]; }
            set { this["SerialKey"] = value; }
        }
    }
}
