// Stand-in for the launcher's hiding of its own ids: no decoder is written, both hand the text through unchanged.
public static class Decrypt
{
    public static string Destlit(string text) { return text; }
    public static string Dealstca(string text, int shift) { return text; }
}
