/// <summary>
/// Contract for any type that accepts contents supplied as one string.
/// </summary>
public interface ContentsNetworkData
{
    /// <summary>
    /// Each call passes the whole contents text at once.
    /// </summary>
    void SetContentsString(string contents);
}
