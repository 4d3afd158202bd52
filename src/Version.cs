/*
 * A launcher version made of four numbers, compared numerically part by part, so 1.10 is above
 * 1.9.9.9. Missing parts are 0.
 */
using System.Linq;

/// <summary>
/// A version of the launcher, four numbers compared part by part.
/// </summary>
public class Version
{
    public int[] parts = new int[4];

    public Version(params int[] numbers)
    {
        // The given numbers fill parts from the start and the rest stay 0; more than four numbers
        // make CopyTo throw.
        numbers.CopyTo(parts, 0);
    }

    /// <summary>
    /// The version as "1.2.3.4".
    /// </summary>
    public string fullNumber { get { return string.Join(".", parts); } }

    /// <summary>
    /// Reads "1.2.3.4", missing parts being 0.
    /// </summary>
    public static Version CreateFromFullNumber(string fullNumber)
    {
        // For example, "1.2" splits into 1 and 2, giving 1.2.0.0. A part that is not an integer
        // makes int.Parse throw.
        return new Version(fullNumber.Split('.').Select(int.Parse).ToArray());
    }

    private static int Compare(Version a, Version b)
    {
        for (int i = 0; i < 4; i++)
            if (a.parts[i] != b.parts[i]) return a.parts[i].CompareTo(b.parts[i]);
        return 0;
    }

    public override bool Equals(object obj) { return obj is Version version && Compare(this, version) == 0; }
    /// <summary>
    /// The hash is built from fullNumber, so versions that are Equal share a hash, which keeps
    /// Contains and dictionaries consistent.
    /// </summary>
    public override int GetHashCode() { return fullNumber.GetHashCode(); }
    /// <summary>
    /// The static object.Equals handles nulls: two nulls are equal, and one null is unequal.
    /// </summary>
    public static bool operator ==(Version a, Version b) { return Equals(a, b); }
    public static bool operator !=(Version a, Version b) { return !Equals(a, b); }
    public static bool operator <=(Version a, Version b) { return Compare(a, b) <= 0; }
    public static bool operator >=(Version a, Version b) { return Compare(a, b) >= 0; }
}
