/* Stand-in for Windows' user32.dll under Mono. Only SystemParametersInfoW, which always fails,
   so SettingsWindow falls back to SystemInformation.HighContrast. */
int SystemParametersInfoW(unsigned action, unsigned size, void *settings, unsigned update)
{
    return 0;
}
