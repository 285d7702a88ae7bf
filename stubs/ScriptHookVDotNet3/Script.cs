// Stand-in for ScriptHookVDotNet v3 (GTA, GTA.UI): the script base class whose events Host raises,
// a working ini reader and writer, and notifications kept for the host to print.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GTA
{
    /// <summary>
    /// This base class only raises the four events, each when Host asks. ScriptHookVDotNet's Script
    /// also has Interval and Wait, which this one lacks.
    /// </summary>
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event EventHandler Aborted;

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
        internal void RaiseKeyUp(Keys key) => KeyUp?.Invoke(this, new KeyEventArgs(key));
        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>An ini file of [Section] headers and Key=Value lines, kept in file order.</summary>
    public sealed class ScriptSettings
    {
        private readonly string _path;
        private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _sections =
            new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        private ScriptSettings(string path)
        {
            _path = path;
        }

        /// <summary>A missing file gives empty settings.</summary>
        public static ScriptSettings Load(string filename)
        {
            ScriptSettings settings = new ScriptSettings(filename);
            if (!File.Exists(filename)) return settings;
            string section = "";
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) settings.Set(section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultValue = default(T))
        {
            List<KeyValuePair<string, string>> keys = Find(section);
            int index = keys == null ? -1 : keys.FindIndex(k => string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return defaultValue;
            string text = keys[index].Value;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public void SetValue<T>(string section, string name, T value)
        {
            Set(section, name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public bool Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (var section in _sections)
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var key in section.Value) text.AppendLine(key.Key + "=" + key.Value);
                text.AppendLine();
            }
            try
            {
                File.WriteAllText(_path, text.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private List<KeyValuePair<string, string>> Find(string section)
        {
            return _sections.FirstOrDefault(s => string.Equals(s.Key, section, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private void Set(string section, string name, string value)
        {
            List<KeyValuePair<string, string>> keys = Find(section);
            if (keys == null)
            {
                keys = new List<KeyValuePair<string, string>>();
                _sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(section, keys));
            }
            int index = keys.FindIndex(k => string.Equals(k.Key, name, StringComparison.OrdinalIgnoreCase));
            var entry = new KeyValuePair<string, string>(name, value);
            if (index < 0) keys.Add(entry);
            else keys[index] = entry;
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        /// <summary>The message is kept in Host.Notifications; the result is its number.</summary>
        public static int Show(string message, bool blinking = false)
        {
            // The blinking argument is ignored, and nothing is drawn; the message is only kept for
            // the host to print. In ScriptHookVDotNet the result is the game's notification
            // handle, not a running count.
            Host.Notifications.Add(message);
            return Host.Notifications.Count;
        }
    }
}
