using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// The keyboard's suggestion engine: the user's saved spelling of the word first, then phonetic
/// readings of its English letters, the plain reading first and those with fewer changes before
/// those with more.
/// </summary>
internal sealed class KeyboardEngine : IKeyboardPreview
{
    private const string Anusvara = "ं";
    /// <summary>
    /// Each English letter group with its readings, the plain one first. Vowels are given as their
    /// own letters; Signs holds the sign each takes after a consonant.
    /// </summary>
    private static readonly Dictionary<string, string[]> Letters =
        ("k=क kh=ख g=ग gh=घ ch=च chh=छ j=ज jh=झ t=त,ट th=थ,ठ d=द,ड dh=ध,ढ n=न,ण p=प ph=फ f=फ b=ब bh=भ m=म "
        + "y=य r=र l=ल,ळ v=व w=व sh=श,ष s=स h=ह c=क q=क x=क्ष z=झ a=अ,आ aa=आ i=इ,ई ee=ई u=उ,ऊ oo=ऊ e=ए ai=ऐ o=ओ au=औ")
        .Split(' ').Select(one => one.Split('=')).ToDictionary(one => one[0], one => one[1].Split(','));
    private static readonly Dictionary<string, string> Signs = "अ= आ=ा इ=ि ई=ी उ=ु ऊ=ू ए=े ऐ=ै ओ=ो औ=ौ"
        .Split(' ').Select(one => one.Split('=')).ToDictionary(one => one[0], one => one[1]);
    private readonly KeyboardPreferences preferences;

    internal KeyboardEngine(KeyboardPreferences preferences)
    {
        this.preferences = preferences;
    }

    public string[] Suggestions(string roman)
    {
        int wanted = preferences.CandidateCount;
        List<string> found = preferences.Words().Where(one => one.Key == roman).Select(one => one.Value).ToList();
        List<string[]> readings = Readings(roman);
        int choices = readings.Count(one => one.Length > 1);
        for (int changes = 0; changes <= choices && found.Count < wanted; changes++)
        {
            foreach (string spelling in Spellings(readings, 0, changes, new string[readings.Count]))
            {
                if (found.Count == wanted) { break; }
                if (!found.Contains(spelling)) { found.Add(spelling); }
            }
        }
        return found.ToArray();
    }

    private static List<string[]> Readings(string roman)
    {
        // The letters split into the longest groups that have a reading. Every single letter has one.
        List<string> groups = new List<string>();
        for (int at = 0; at < roman.Length; at += groups[groups.Count - 1].Length)
        {
            int length = Math.Min(3, roman.Length - at);
            while (!Letters.ContainsKey(roman.Substring(at, length))) { length--; }
            groups.Add(roman.Substring(at, length));
        }
        List<string[]> readings = new List<string[]>();
        for (int i = 0; i < groups.Count; i++)
        {
            string[] one = Letters[groups[i]];
            bool last = i == groups.Count - 1;
            // As Marathi writes it, a word-final i and u are long.
            if (last && (groups[i] == "i" || groups[i] == "u")) { one = one.Reverse().ToArray(); }
            // m or n after a letter and before a consonant or at the end can be the anusvara.
            if (i > 0 && (groups[i] == "m" || groups[i] == "n") && (last || !Signs.ContainsKey(Letters[groups[i + 1]][0])))
            {
                one = one.Concat(new[] { Anusvara }).ToArray();
            }
            readings.Add(one);
        }
        return readings;
    }

    /// <summary>
    /// Yields each spelling with exactly changes readings other than the plain one, earlier
    /// letters changed first.
    /// </summary>
    private static IEnumerable<string> Spellings(List<string[]> readings, int at, int changes, string[] chosen)
    {
        if (at == readings.Count)
        {
            if (changes == 0) { yield return Write(chosen); }
            yield break;
        }
        // Takes the readings 1, 2, … and the plain reading 0 last.
        for (int pick = 1; pick <= readings[at].Length; pick++)
        {
            int index = pick % readings[at].Length;
            int left = index == 0 ? changes : changes - 1;
            if (left < 0) { continue; }
            chosen[at] = readings[at][index];
            foreach (string spelling in Spellings(readings, at + 1, left, chosen)) { yield return spelling; }
        }
    }

    private static string Write(string[] chosen)
    {
        StringBuilder text = new StringBuilder();
        // Set while the last letter written is a consonant with no vowel after it.
        bool bare = false;
        foreach (string one in chosen)
        {
            string sign;
            if (Signs.TryGetValue(one, out sign)) { text.Append(bare ? sign : one); bare = false; }
            else
            {
                // Two consonants with no vowel between them are joined by the virama.
                if (bare && one != Anusvara) { text.Append('्'); }
                text.Append(one);
                bare = one != Anusvara;
            }
        }
        return text.ToString();
    }
}
