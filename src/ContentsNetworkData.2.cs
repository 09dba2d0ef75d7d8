/// <summary>
/// Receiver for content text fetched over the network, passed as one string.
/// </summary>
public interface ContentsNetworkData
{
    void SetContentsString(string contents);
}
