using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

/// <summary>
/// The user's typing settings and saved words, kept under a per-user registry key. The suggestion
/// engine reads them from the preview's background thread, so every access takes the lock.
/// </summary>
internal sealed class KeyboardPreferences
{
    private readonly string path;
    private readonly object gate = new object();

    internal KeyboardPreferences()
        : this("Software\\MarathiKeyboard") {}

    internal KeyboardPreferences(string path)
    {
        this.path = path;
    }

    internal int CandidateCount
    {
        get { return Read("CandidateCount", 5); }
        set { Write("CandidateCount", value); }
    }

    internal bool LargeText
    {
        get { return Read("LargeText", 0) != 0; }
        set { Write("LargeText", value ? 1 : 0); }
    }

    internal IEnumerable<KeyValuePair<string, string>> Words()
    {
        lock (gate)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + "\\Words"))
            {
                return key.GetValueNames().OrderBy(roman => roman, StringComparer.Ordinal)
                    .Select(roman => new KeyValuePair<string, string>(roman, (string)key.GetValue(roman))).ToList();
            }
        }
    }

    internal void SaveWord(string roman, string marathi)
    {
        // The message is shown to the user as it is, so it is one Marathi sentence.
        if (roman.Length == 0 || marathi.Length == 0) { throw new ArgumentException("इंग्रजी शब्द आणि मराठी स्पेलिंग दोन्ही लिहा."); }
        if (!SettingsWindow.ValidSample.IsMatch(roman)) { throw new ArgumentException("इंग्रजी शब्द लहान इंग्रजी अक्षरांत लिहा."); }
        lock (gate)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + "\\Words")) { key.SetValue(roman, marathi); }
        }
    }

    internal void DeleteWord(string roman)
    {
        lock (gate)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + "\\Words")) { key.DeleteValue(roman, false); }
        }
    }

    private int Read(string name, int fallback)
    {
        lock (gate)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) { return (int)key.GetValue(name, fallback); }
        }
    }

    private void Write(string name, int value)
    {
        lock (gate)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) { key.SetValue(name, value); }
        }
    }
}
