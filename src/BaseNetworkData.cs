/*
 * Holds the integer response code read from the start of POST responses.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public class BaseNetworkData
{
    public int ResCode = 0;
}
