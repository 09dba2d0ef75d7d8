namespace FreeStyleLauncher.Properties
{
    internal static class AssemblyInfo
    {
        public const string BaseTitle = "FreeStyleLauncher";
        public const string LauncherType = "";
        public const string IsDev = "";
    }
}
