using System.Collections.Generic;
using ScApplicationBus;

namespace ScBridge.Tests
{
    /// <summary>
    /// A lookup table as the service ships it: two definitions of one title make an alias.
    /// </summary>
    internal static class Lookups
    {
        public static Dictionary<string, ScProdAvator2Driver[]> Create()
        {
            return new Dictionary<string, ScProdAvator2Driver[]>
            {
                { "VoiceVox", new[] { new ScProdAvator2Driver(2001, "Aoi", "Aoi", 0, 0), new ScProdAvator2Driver(2002, "Aoi", "Aoi (2)", 0, 1) } },
                { "Voicepeak", new[] { new ScProdAvator2Driver(3001, "Mika", "Mika", 0, 0) } },
            };
        }
    }
}
