/*
 * Holds the program's per-user options as typed properties on one shared settings object. Each
 * property reads and writes the base class's indexer under a key equal to its own name. When no
 * value has been saved, the string in the property's DefaultSettingValue attribute is converted to
 * its type. Callers reach the object only through Default, so every form sees the same values.
 */
namespace ShisenCS.Properties
{
    /// <summary>
    /// The user's settings, kept per user and saved when the window closes. size 1..5 (14 x 6 up
    /// to 30 x 16), speed 1..5, level 1..3, gameMode 0 standard, 1 gravity, 2 fall, 3
    /// attraction; tileSetOrdinal 1 is the built-in set.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Created once by the static initializer. The cast back to Settings is needed because
        /// Synchronized is declared to return the base settings type; the wrapping makes value
        /// access thread-safe.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Always returns the one shared instance, never a new one, so a value set through it is
        /// what every later read in the program gets.
        /// </summary>
        public static Settings Default {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("2")]
        public int size {
            // The cast unboxes the stored value and holds only because the attribute default is
            // parsed as an int. The key must match the property name: a key that names no setting
            // makes the indexer throw rather than return a default.
            get { return (int)this["size"]; }
            set { this["size"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("3")]
        public int speed {
            get { return (int)this["speed"]; }
            set { this["speed"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("2")]
        public int level {
            get { return (int)this["level"]; }
            set { this["level"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("0")]
        public int gameMode {
            // Nothing here clamps the value to the 0 to 3 range above, so any int that was saved
            // is returned unchanged.
            get { return (int)this["gameMode"]; }
            set { this["gameMode"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("1")]
        public int tileSetOrdinal {
            get { return (int)this["tileSetOrdinal"]; }
            set { this["tileSetOrdinal"] = value; }
        }

        /// <summary>
        /// True for 'Disallow unsolvable games': newGame then runs the solvability pass.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool unsovableGame {
            // The key keeps the property's spelling. Both must change together, or the getter
            // throws and values saved under the old key are no longer read.
            get { return (bool)this["unsovableGame"]; }
            set { this["unsovableGame"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool mouseKeyboard {
            get { return (bool)this["mouseKeyboard"]; }
            set { this["mouseKeyboard"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool suppress3D {
            get { return (bool)this["suppress3D"]; }
            set { this["suppress3D"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool animatedLinks {
            get { return (bool)this["animatedLinks"]; }
            set { this["animatedLinks"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool suppressBeep {
            get { return (bool)this["suppressBeep"]; }
            set { this["suppressBeep"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool AsamaBackground {
            get { return (bool)this["AsamaBackground"]; }
            set { this["AsamaBackground"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("True")]
        public bool defaultBackground {
            get { return (bool)this["defaultBackground"]; }
            set { this["defaultBackground"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool CheatMode {
            get { return (bool)this["CheatMode"]; }
            set { this["CheatMode"] = value; }
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool DemoUsed {
            get { return (bool)this["DemoUsed"]; }
            set { this["DemoUsed"] = value; }
        }

        /// <summary>
        /// The chosen tile set's name; never null, since SaveBoard writes its length.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string tileSets {
            get { return (string)this["tileSets"]; }
            set { this["tileSets"] = value; }
        }
    }
}
