namespace Renvinex.Utilities.Enumerations
{
    /// <summary>
    /// Which occurrence of a weekday in a month.
    /// </summary>
    public enum Sequence
    {
        First,
        Second,
        Third,
        Fourth,
        Last
    }
}
