/// <summary>
/// Computes a 32-bit FNV-1a hash over the string's UTF-16 chars; null yields 0, and an empty string
/// yields 2166136261.
/// </summary>
internal sealed class HashUtility
{
    internal static uint Fnv1aHash(string text)
    {
        uint result = 0u;
        if (text != null)
        {
            result = 2166136261u;
            foreach (char c in text)
            {
                result = ((uint)c ^ result) * 16777619u;
            }
        }
        return result;
    }
}
