// Stand-in for SFB's StandaloneFileBrowser (native file dialog): prints the title and filters, then
// reads the chosen paths, comma-separated, from one line of standard input; an empty line cancels.
using System;
using System.Linq;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public class StandaloneFileBrowser
    {
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            Console.WriteLine(title + ": " + string.Join("; ", extensions.Select(e => e.Name + " (" + string.Join(", ", e.Extensions) + ")")));
            string line = Console.ReadLine();
            if (string.IsNullOrEmpty(line)) return new string[0];
            // Every path after the first comes with its separator in front, as the caller expects.
            string[] paths = line.Split(',');
            for (int i = 1; i < paths.Length; i++) paths[i] = "," + paths[i];
            return paths;
        }
    }
}
