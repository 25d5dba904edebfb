/// <summary>
/// The keyboard's suggestion engine as the settings preview sees it.
/// </summary>
internal interface IKeyboardPreview
{
    /// <summary>
    /// The Marathi suggestions for one English-letter word, best first.
    /// </summary>
    string[] Suggestions(string roman);
}
