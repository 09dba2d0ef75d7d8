using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using IOPath = System.IO.Path;

/// <summary>
/// Sequential layout makes the fields follow the reply bytes in order; ResCode takes the first four
/// bytes of a POST reply, and SendVersion skips exactly that size.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public class BaseNetworkData
{
    public Int32 ResCode = 0;

    public BaseNetworkData() { }
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public class PatchListData : ContentsNetworkData
{
    public string Contents;

    public void SetContentsString(string contents)
    {
        Contents = contents;
    }
    public PatchListData() { }
}
