/*
 * Holds one compile-time string constant, GameType, for the Patch namespace.
 */
namespace Patch
{
    public static class DefineValue
    {
        public const string GameType = "fs1_kr";
    }
}
