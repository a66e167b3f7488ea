using System;
using System.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;

namespace veltanex
{
    /// <summary>
    /// Properly setable config property. Returns its internal value on get. On set, updates its internal value.
    /// </summary>
    public class ConfigProperty<T>
    {
        private T _cached;
        private bool _isSet;

        /// <summary>
        /// Reads value from an application config file. 
        /// </summary>
        /// <param name="key">Config file key (in appSettings)</param>
        /// <param name="def">Default value</param>
        /// <param name="validator">Optional validator for the raw config value</param>
        public ConfigProperty(string key, T def, Func<string, bool> validator = null)
        {
            _cached = def;
            _isSet = false;
            // With no appSettings entries at all, the default is kept silently and nothing is
            // logged.
            if (ConfigurationManager.AppSettings.Count == 0) return;

            // A missing key, a failed validation or a failed conversion all end in the catch, so
            // the default stays and only a debug message is written.
            try
            {
                // read value from config file
                string value = ConfigurationManager.AppSettings[key];

                // do the validation
                if (validator != null && !validator(value)) throw new Exception("Failed validation");

                // try to convert it from string to the appropriate type, the same on every culture
                var parsed = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);

                // A configured value equal to the default leaves _isSet false, so WasSetExplicitly
                // reports it as not set.
                if (parsed == null || parsed.Equals(def)) return;

                _cached = parsed;
                _isSet = true;
            }
            catch (Exception ex)
            {
                Logging.Debug("Can't parse value for setting " + key + ", using default (" + def + ")", ex);
            }
        }

        /// <summary>
        /// Reads value from an application config file. 
        /// </summary>
        /// <param name="key">Config file key (in appSettings)</param>
        /// <param name="def">Default value</param>
        /// <param name="validationRegex">Validation regex</param>
        public ConfigProperty(string key, T def, string validationRegex)
            : this(key, def, s => Regex.IsMatch(s, validationRegex))
        {
        }

        public T Value
        {
            get { return _cached; }
            // Assigning in code always counts as explicit, even when the value equals the default.
            set
            {
                _cached = value;
                _isSet = true;
            }
        }

        public bool WasSetExplicitly()
        {
            return _isSet;
        }

        public static implicit operator T(ConfigProperty<T> prop)
        {
            return prop.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
