// Stand-in for the SA3 client tool: the vendor's licence tool, backed by its licence server,
// which is not to be had here. It checks and acknowledges product registrations, and refuses
// every activation: it issues no licence.
using System;
using System.Collections.Generic;

namespace Sa3Client
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "a" && args[2] == "--legacy")
            {
                Console.WriteLine($"Activation of key {args[1]} failed: this stand-in reaches no licence server.");
                return 1;
            }

            if (args.Length > 0 && args[0] == "add")
            {
                return Add(args);
            }

            Console.Error.WriteLine("usage: sa3client a <KEY> --legacy | sa3client add --code <C> --guid <G> --name <N> [--lic <K>]");
            return 2;
        }

        /// <summary>
        /// Checks that code and name are given and that the guid parses; --lic is taken but no
        /// licence is issued for it.
        /// </summary>
        private static int Add(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }

            if (!options.TryGetValue("--code", out var code) || !options.TryGetValue("--name", out var name)
                || !options.TryGetValue("--guid", out var guid) || code.Length == 0 || name.Length == 0)
            {
                Console.Error.WriteLine("add needs --code, --guid and --name.");
                return 1;
            }

            if (!Guid.TryParse(guid, out _))
            {
                Console.Error.WriteLine($"Product {code}: '{guid}' is not a valid guid.");
                return 1;
            }

            Console.WriteLine($"Product {code} ({name}, {guid}) was added.");
            return 0;
        }
    }
}
