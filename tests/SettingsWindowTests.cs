/*
 * Tests the settings window, its preferences store, the suggestion engine and the preview worker
 * against a real registry key under the current user. Each test builds the window the way the
 * program's start does, drives its controls by name, and then checks both the controls and what
 * the preferences object stored. The preview fills in asynchronously, so tests that read it pump
 * messages until the labels change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public sealed class SettingsWindowTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance gives every test its own registry key, because xUnit builds a new
    /// instance for each test and no stored words or settings leak between them.
    /// </summary>
    private readonly string path = "Software\\MarathiKeyboardTests\\" + Guid.NewGuid().ToString("N");
    private readonly KeyboardPreferences preferences;

    public SettingsWindowTests()
    {
        preferences = new KeyboardPreferences(path);
    }

    public void Dispose()
    {
        // Passing false means no exception if the test never wrote anything to the key.
        Registry.CurrentUser.DeleteSubKeyTree(path, false);
    }

    /// <summary>
    /// The window as the program's start builds it, shown.
    /// </summary>
    private SettingsWindow Open()
    {
        SettingsWindow window = new SettingsWindow(preferences, () => new KeyboardEngine(preferences));
        window.Show();
        return window;
    }

    /// <summary>
    /// Searches nested controls too, because the controls sit inside tab pages; a missing name
    /// fails with an index error rather than returning null.
    /// </summary>
    private static T Find<T>(Form window, string name) where T : Control
    {
        return (T)window.Controls.Find(name, true)[0];
    }

    /// <summary>
    /// Runs the window's timer and preview reads until done holds.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        // Gives up after ten seconds; DoEvents lets the window's timer and the worker's
        // continuation run on this thread between checks.
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "The window did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The window's first control is taken to be the tab control, and index 1 is the tab that holds
    /// the word list.
    /// </summary>
    private static void ShowWords(Form window)
    {
        ((TabControl)window.Controls[0]).SelectedIndex = 1;
    }

    [Fact]
    public void OpensWithStoredPreferences()
    {
        preferences.CandidateCount = 3;
        preferences.LargeText = true;
        preferences.SaveWord("ghar", "घर");
        using (SettingsWindow window = Open())
        {
            Assert.Equal(3, Find<ComboBox>(window, "count").SelectedItem);
            Assert.True(Find<CheckBox>(window, "large").Checked);
            Assert.Equal("ghar   →   घर", Find<ListBox>(window, "words").Items[0].ToString());
        }
    }

    [Fact]
    public void PaletteFollowsHighContrast()
    {
        foreach (bool highContrast in new[] { true, false })
        {
            // The third argument replaces the system high-contrast check, so both palettes can be
            // tested on one machine.
            using (SettingsWindow window = new SettingsWindow(preferences, () => new KeyboardEngine(preferences), () => highContrast))
            {
                Assert.Equal(highContrast ? SystemColors.Highlight : Color.FromArgb(7, 93, 97), Find<Label>(window, "previewFirst").BackColor);
            }
        }
    }

    [Fact]
    public void PreviewShowsSuggestionsOrHint()
    {
        using (SettingsWindow window = Open())
        {
            Label first = Find<Label>(window, "previewFirst");
            Label more = Find<Label>(window, "previewMore");
            Until(() => first.Text != "");
            Assert.Equal("शुभम", first.Text);
            // The first suggestion gets its own label, and the other four share one label
            // separated by five spaces, which makes five suggestions at the default count.
            Assert.Equal("षुभम     शूभम     शुभाम     शुभं", more.Text);
            Find<TextBox>(window, "sample").Text = "Shubham";
            // Capital letters are refused: the first label empties and the hint appears in place
            // of the other suggestions.
            Until(() => more.Text == "एक शब्द लहान इंग्रजी अक्षरांत लिहा.");
            Assert.Equal("", first.Text);
            Find<TextBox>(window, "sample").Text = "";
            Until(() => more.Text == "");
            Assert.Equal("", first.Text);
        }
    }

    [Fact]
    public void ChosenCountIsStoredAndShown()
    {
        using (SettingsWindow window = Open())
        {
            Label first = Find<Label>(window, "previewFirst");
            Until(() => first.Text != "");
            Find<ComboBox>(window, "count").SelectedItem = 3;
            Until(() => first.Text != "");
            Assert.Equal(3, preferences.CandidateCount);
            // With a count of 3, one suggestion goes to the first label and two go to the second.
            Assert.Equal("षुभम     शूभम", Find<Label>(window, "previewMore").Text);
        }
    }

    [Fact]
    public void LargeTextIsStoredAndGrowsThePreview()
    {
        using (SettingsWindow window = Open())
        {
            Label first = Find<Label>(window, "previewFirst");
            float small = first.Font.Size;
            Find<CheckBox>(window, "large").Checked = true;
            Assert.True(preferences.LargeText);
            Assert.True(first.Font.Size > small);
            // The checkbox writes the setting straight away, and both preview labels take the same
            // larger font.
            Assert.Equal(first.Font, Find<Label>(window, "previewMore").Font);
        }
    }

    [Fact]
    public void SavedWordIsStoredListedAndSuggestedFirst()
    {
        using (SettingsWindow window = Open())
        {
            ShowWords(window);
            // The trailing space is trimmed before storing, as the stored key "shubham" shows.
            Find<TextBox>(window, "roman").Text = "shubham ";
            Find<TextBox>(window, "spelling").Text = "शुभम्";
            Find<Button>(window, "save").PerformClick();
            Assert.Equal(new[] { new KeyValuePair<string, string>("shubham", "शुभम्") }, preferences.Words());
            Assert.Equal("shubham   →   शुभम्", Find<ListBox>(window, "words").SelectedItem.ToString());
            Assert.Equal("शब्द जतन केला.", Find<Label>(window, "status").Text);
            Label first = Find<Label>(window, "previewFirst");
            Until(() => first.Text != "");
            // The saved spelling shows ahead of the generated "शुभम" once the preview refreshes.
            Assert.Equal("शुभम्", first.Text);
        }
    }

    [Fact]
    public void RemovedWordLeavesStoreAndList()
    {
        preferences.SaveWord("ghar", "घर");
        using (SettingsWindow window = Open())
        {
            ShowWords(window);
            Find<ListBox>(window, "words").SelectedIndex = 0;
            // Selecting a list entry copies its roman word back into the edit box, and Remove
            // deletes that word.
            Assert.Equal("ghar", Find<TextBox>(window, "roman").Text);
            Find<Button>(window, "remove").PerformClick();
            Assert.Empty(preferences.Words());
            Assert.Empty(Find<ListBox>(window, "words").Items);
            Assert.Equal("", Find<TextBox>(window, "roman").Text);
            Assert.Equal("", Find<TextBox>(window, "spelling").Text);
            Assert.Equal("शब्द काढला.", Find<Label>(window, "status").Text);
        }
    }

    [Fact]
    public void PreferencesRefuseBadWordsAndReadBackWhatIsSaved()
    {
        Assert.Equal(5, preferences.CandidateCount);
        Assert.False(preferences.LargeText);
        Assert.Equal("इंग्रजी शब्द आणि मराठी स्पेलिंग दोन्ही लिहा.", Assert.Throws<ArgumentException>(() => preferences.SaveWord("", "घर")).Message);
        Assert.Equal("इंग्रजी शब्द आणि मराठी स्पेलिंग दोन्ही लिहा.", Assert.Throws<ArgumentException>(() => preferences.SaveWord("ghar", "")).Message);
        Assert.Equal("इंग्रजी शब्द लहान इंग्रजी अक्षरांत लिहा.", Assert.Throws<ArgumentException>(() => preferences.SaveWord("Ghar", "घर")).Message);
        Assert.Empty(preferences.Words());
        preferences.SaveWord("ghar", "घर");
        preferences.SaveWord("aai", "आई");
        // Saving "ghar" again replaces its spelling instead of adding a second entry.
        preferences.SaveWord("ghar", "घरं");
        preferences.CandidateCount = 3;
        preferences.LargeText = true;
        KeyboardPreferences again = new KeyboardPreferences(path);
        // A new object on the same path reads the values from the registry, with words ordered by
        // roman key ("aai" before "ghar").
        Assert.Equal(new[] { new KeyValuePair<string, string>("aai", "आई"), new KeyValuePair<string, string>("ghar", "घरं") }, again.Words());
        Assert.Equal(3, again.CandidateCount);
        Assert.True(again.LargeText);
    }

    [Fact]
    public void EngineReadsLettersAsMarathiWritesThem()
    {
        KeyboardEngine engine = new KeyboardEngine(preferences);
        Assert.Equal("कमल", engine.Suggestions("kamal")[0]);
        Assert.Equal("प्रेम", engine.Suggestions("prem")[0]);
        Assert.Equal("आई", engine.Suggestions("aai")[0]);
        Assert.Equal("एक", engine.Suggestions("ek")[0]);
        // Only four spellings come back for "guru", so fewer than the count of 5 can be returned.
        Assert.Equal(new[] { "गुरू", "गूरू", "गुरु", "गूरु" }, engine.Suggestions("guru"));
        // "ganga" has more variants than the count allows, so the list stops at five.
        Assert.Equal(new[] { "गन्ग", "गान्ग", "गण्ग", "गंग", "गन्गा" }, engine.Suggestions("ganga"));
    }

    [Fact]
    public void EngineSuggestsTheSavedWordFirstAndKeepsTheCount()
    {
        KeyboardEngine engine = new KeyboardEngine(preferences);
        preferences.SaveWord("ghar", "घर");
        preferences.SaveWord("kamal", "कमळ");
        preferences.CandidateCount = 3;
        // The engine was built before these writes and still follows them, so it reads preferences
        // on each call. The saved "घर" is also the first generated spelling, and it appears once,
        // which leaves two results under a count of 3.
        Assert.Equal(new[] { "घर", "घार" }, engine.Suggestions("ghar"));
        Assert.Equal(new[] { "कमळ", "कमल", "कामल" }, engine.Suggestions("kamal"));
    }

    [Fact]
    public async Task WorkerReportsAFailedOpeningAndOpensAgain()
    {
        int opened = 0;
        using (KeyboardPreviewWorker worker = new KeyboardPreviewWorker(() =>
        {
            if (opened++ == 0) { throw new InvalidOperationException("सूचना मिळाल्या नाहीत."); }
            return new KeyboardEngine(preferences);
        }))
        {
            // The factory has not run yet, so the engine is opened on the first Read and not when
            // the worker is built.
            Assert.Equal(0, opened);
            Assert.Equal("सूचना मिळाल्या नाहीत.", (await Assert.ThrowsAsync<InvalidOperationException>(() => worker.Read("ghar"))).Message);
            // After a failed opening, the next Read calls the factory again instead of keeping the
            // failure.
            Assert.Equal("घर", (await worker.Read("ghar"))[0]);
            Assert.Equal(2, opened);
        }
    }
}
