using System;
using System.IO;

namespace Apollo.Tests
{
    /// <summary>
    /// A globals_class whose home directory is a fresh temporary folder (an absolute home
    /// directory replaces the Documents folder in core_class.get_file_name).
    /// </summary>
    static class TestHome
    {
        public static globals_class make_globals()
        {
            globals_class g = new globals_class();
            g.set_defaults();
            string home = Path.Combine(Path.GetTempPath(), "apollo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            g.set_home_directory(home);
            return g;
        }

        public static string inventory_file(globals_class g, string name)
        {
            return Path.Combine(g.get_home_directory(), "Inventory", name);
        }
    }
}
