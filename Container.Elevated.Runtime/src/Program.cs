/*
 * Console entry that needs exactly three arguments, builds and initialises an elevated
 * environment, then awaits one update publish, returning 0 on success and 1 otherwise.
 */
using System;
using System.Threading.Tasks;
using Container.Elevated.Runtime.Environment;
using Container.Elevated.Runtime.Provider;
using Infrastructure.Services.Interfaces;

namespace Container.Elevated.Runtime
{
    internal class Program
    {
        private static async Task<int> Main(string[] args)
        {
            return await Start(args);
        }

        private static async Task<int> Start(string[] args)
        {
            // Any other count, including none, exits before an environment is built.
            if (args.Length != 3)
            {
                return 1;  //incorrect arguments specified
            }
            try
            {
                Environment = new ElevatedEnvironment("Evrania.Elevated", args[0], args[1], args[2], false, true);
                Environment.Initialise();
                var elevated = new ElevatedProvider(Environment);
                // Awaited so the publish completes before Main returns and the process ends.
                await elevated.PublishUpdateAsync();
                return 0;  //the update was triggered
            }
            catch (Exception )
            {
                return 1;  //failure to trigger update.
            }          
        }

        private static IDefineEnvironment Environment { get; set; }
    }
}
