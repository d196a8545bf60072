/*
 * Exposes the program's user-scoped settings through one shared instance. Each property reads or
 * writes the base class's string-keyed indexer under its own name and casts the stored object back
 * to the property's type. Until a value is assigned, a getter returns the DefaultSettingValue text
 * converted to that type. Changes reach disk only when Save is called on the instance.
 */
using System.Configuration;

namespace NorraTia.Properties
{
    /// <summary>
    /// The program's user settings, kept per user by the .NET configuration system.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the new instance so its members can be used from more than one
        /// thread, and Default hands this same wrapped object to every caller.
        /// </summary>
        private static Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get
            {
                return _default;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsFirstTime
        {
            // The indexer key must equal the property name exactly, because an unknown key throws
            // SettingsPropertyNotFoundException; renaming one without the other breaks the
            // setting.
            get { return (bool)this["IsFirstTime"]; }
            set { this["IsFirstTime"] = value; }
        }

        /// <summary>
        /// The default text is parsed as an int, so a fresh profile reads 921600 until a value is
        /// stored.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("921600")]
        public int SerialBaudRate
        {
            get { return (int)this["SerialBaudRate"]; }
            set { this["SerialBaudRate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SelectedCom
        {
            get { return (string)this["SelectedCom"]; }
            set { this["SelectedCom"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSelectedCom
        {
            get { return (string)this["LastSelectedCom"]; }
            set { this["LastSelectedCom"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastConnectedCom
        {
            get { return (string)this["LastConnectedCom"]; }
            set { this["LastConnectedCom"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsAutoConnectFW
        {
            get { return (bool)this["IsAutoConnectFW"]; }
            set { this["IsAutoConnectFW"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("RegsDump.txt")]
        public string RegDumpFileName
        {
            get { return (string)this["RegDumpFileName"]; }
            set { this["RegDumpFileName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsReadBackRegister
        {
            get { return (bool)this["IsReadBackRegister"]; }
            set { this["IsReadBackRegister"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DefStringBaud
        {
            get { return (string)this["DefStringBaud"]; }
            set { this["DefStringBaud"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSelectedBoard
        {
            get { return (string)this["LastSelectedBoard"]; }
            set { this["LastSelectedBoard"] = value; }
        }
    }
}
