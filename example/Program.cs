using System;
using System.IO;
using System.Web.Script.Serialization;
using NTAgent.Shared;

namespace NTAgent.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var manager = new BrowserIntegrationPolicyManager(null, Console.WriteLine);
            if (args.Length == 2 && args[0] == "apply")
            {
                var configuration = new JavaScriptSerializer()
                    .Deserialize<BrowserIntegrationConfiguration>(File.ReadAllText(args[1]));
                return manager.Apply(configuration) ? 0 : 1;
            }
            if (args.Length == 1 && args[0] == "remove")
                return manager.RemoveAll() ? 0 : 1;
            Console.WriteLine("Usage: Example.exe apply CONFIG.json | Example.exe remove");
            return 1;
        }
    }
}
