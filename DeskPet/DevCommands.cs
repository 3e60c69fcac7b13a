namespace DeskPet;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

// Tiny dispatcher for DeskPet.Dev subcommands. Handlers are registered by the hosts that own them.
public static class DevCommands
{
    private static readonly Dictionary<string, Func<string[], int>> commands = new();

    /// <summary>
    /// Registering a name again replaces the earlier handler.
    /// </summary>
    public static void register(string name, Func<string[], int> handler) { commands[name] = handler; }

    // Force the test hosts' static constructors so their handlers register before dispatch.
    public static int run(string[] args)
    {
        // Only these types are forced; any missing from the assembly are skipped silently.
        foreach (string name in new[] { "DeskPet.Gallery", "DeskPet.BehaviorTests", "DeskPet.ScreenTests" })
        {
            var t = typeof(DevCommands).Assembly.GetType(name);
            if (t != null) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }
        if (args.Length == 0 || !commands.TryGetValue(args[0], out var handler))
        {
            Console.WriteLine("Usage: DeskPet.Dev <command> [args]\nCommands: "
                + string.Join(", ", commands.Keys.OrderBy(k => k)));
            // No arguments prints usage and succeeds; an unknown command exits with 2.
            return args.Length == 0 ? 0 : 2;
        }
        // The handler gets the arguments after the command name.
        return handler(args[1..]);
    }
}
