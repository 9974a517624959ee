#pragma warning disable 1591 // publik kommentarer


internal static class HashComputer
{
    /// -----------------------------------------------------------------------------
    /// <summary>
    /// Beregner FNV hash på tekst
    /// </summary>
    /// <param name="s">tekst hvor hash skal bestemmes, kan være null</param>
    /// <returns>Fnv hash</returns>
    /// -----------------------------------------------------------------------------
    public static uint ComputeStringHash(string s)
    {
        // A null string hashes to 0, while an empty string gets the FNV offset basis, so the two
        // differ.
        uint nHash = 0;
        if (s != null)
        {
            nHash = 2166136261U;
            for (int i = 0; i < s.Length; i++)
                nHash = unchecked((uint)(s[i] ^ nHash) * 16777619U);
        }
        return nHash;
    }
}
