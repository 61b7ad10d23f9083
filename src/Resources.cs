using System.IO;

namespace Gecko.My.Resources
{
    /// <summary>
    /// The resources embedded in this assembly; fullscreen_min is the page script fullscreen.min.js.
    /// </summary>
    internal static class Resources
    {
        internal static string fullscreen_min
        {
            get
            {
                using (var Reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("fullscreen_min")))
                    return Reader.ReadToEnd();
            }
        }
    }
}
