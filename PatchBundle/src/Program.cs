/*
 * Main dispatches on the argument count and first argument to the test runner, single-patch apply,
 * package apply or package revert. It returns 0 on success, 2 on unrecognized arguments, 4 for
 * PatchException and 1 for any other exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Localization;
using Lin.Helper.Core.Binary;
using ZstdSharp;

namespace PatchBundle;

internal class Program
{
    private static int Main(string[] args)
    {
        // Passing false writes console output as UTF-8 without a byte order mark.
        Console.OutputEncoding = new UTF8Encoding(false);
        // The pause token counts only as the last argument and is stripped, so three arguments
        // ending in it are checked below as two.
        var pauseAtEnd = args.Length > 0 && args[^1] == EncodedStringTable.TextEntry3();
        if (pauseAtEnd)
        {
            args = args[..^1];
        }

        try
        {
            if (args.Length == 1 && args[0] == EncodedStringTable.TextEntry4())
            {
                PatchTestRunner.Run();
                return 0;
            }

            if ((args.Length == 5 || args.Length == 6) && args[0] == EncodedStringTable.TextEntry5())
            {
                // With five arguments the fifth parameter reuses args[1].
                PackageInstaller.ApplyPatch(
                    args[1],
                    args[2],
                    args[3],
                    args[4],
                    args.Length == 6 ? args[5] : args[1]);
                return 0;
            }

            if ((args.Length == 2 || args.Length == 3) && args[0] == EncodedStringTable.TextEntry6())
            {
                // With three arguments the third must match the table token, otherwise control
                // falls through to the usage message.
                if (args.Length == 2 || args[2] == EncodedStringTable.TextEntry7())
                {
                    return PackageInstaller.ApplyPackage(args[1], args.Length == 2, true, -1);
                }
            }

            if (args.Length == 2 && args[0] == EncodedStringTable.TextEntry8())
            {
                PackageInstaller.RevertPackage(args[1], true, -1);
                return 0;
            }

            Console.Error.WriteLine(EncodedStringTable.TextEntry9());
            return 2;
        }
        catch (Exception exc)
        {
            Console.Error.WriteLine(EncodedStringTable.TextEntry10() + exc.Message);
            return exc is PatchException ? 4 : 1;
        }
        finally
        {
            // Skipped when input is redirected, because ReadKey cannot read a key from redirected
            // input.
            if (pauseAtEnd && !Console.IsInputRedirected)
            {
                Console.WriteLine(EncodedStringTable.TextEntry11());
                Console.ReadKey(true);
            }
        }
    }
}
