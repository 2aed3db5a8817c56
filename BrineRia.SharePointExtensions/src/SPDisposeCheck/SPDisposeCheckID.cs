namespace SPDisposeCheck
{
    /// <summary>
    /// Rules of the SPDisposeCheck static code analysis that <see cref="SPDisposeCheckIgnoreAttribute"/> suppresses.
    /// </summary>
    public enum SPDisposeCheckID
    {
        /// <summary>
        /// Each member's value equals the rule number in its name.
        /// </summary>
        SPDisposeCheckID_110 = 110,
        SPDisposeCheckID_120 = 120,
        SPDisposeCheckID_140 = 140,
        SPDisposeCheckID_170 = 170
    }
}
