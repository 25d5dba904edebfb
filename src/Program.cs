/*
 * Starts the settings window on the message loop, handing each engine it builds the same
 * preferences object.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        KeyboardPreferences preferences = new KeyboardPreferences();
        Application.Run(new SettingsWindow(preferences, () => new KeyboardEngine(preferences)));
    }
}
