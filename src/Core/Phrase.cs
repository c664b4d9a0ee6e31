namespace NeighborBasket.Core;

/// <summary>
/// One line the player reads: the same sentence in English and in Chinese.
/// </summary>
public readonly record struct Phrase(string En, string Zh)
{
    /// <summary>The sentence in the chosen language.</summary>
    public string Pick(bool isChinese) => isChinese ? Zh : En;

    /// <summary>The sentence in the chosen language with its placeholders ("{0}", "{1}") filled in.</summary>
    public string Say(bool isChinese, params object[] values) =>
        string.Format(isChinese ? Zh : En, values);
}
