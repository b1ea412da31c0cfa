/*
 * /selftest: checks what the app needs before any window opens and prints one line per check.
 * The shared folder must take a file written the way the app writes config.txt, the config must
 * survive its own write-and-read, both EA files must ship with the app, and the terminal scan
 * must run. The exit code is 0 when every check passes, 1 otherwise.
 */
using System;
using System.IO;

namespace BELRINOR
{
    public static class SelfTest
    {
        public static int Run()
        {
            int failed = 0, total = 0;
            byte[] ex5 = Payload.Ex5, ex4 = Payload.Ex4;
            // Each check returns its detail, or throws to fail.
            Action<string, Func<string>> check = (name, body) =>
            {
                total++;
                string detail;
                bool ok;
                try { detail = body(); ok = true; }
                catch (Exception e) { detail = e.Message; ok = false; }
                if (!ok) failed++;
                Console.WriteLine((ok ? "OK    " : "FAIL  ") + name + "  -  " + detail);
            };

            check("shared folder", () =>
            {
                Paths.Ensure();
                string f = Path.Combine(Paths.Common, "selftest.tmp");
                string text = "selftest " + DateTime.Now.Ticks.ToString(Util.Inv);
                Util.WriteAtomic(f, text);
                string back = Util.ReadShared(f);
                File.Delete(f);
                if (back != text) throw new Exception("a file written to " + Paths.Common + " did not read back the same");
                return Paths.Common;
            });
            check("config.txt", () =>
            {
                var c = CopierConfig.Load();
                string once = c.Serialize();
                if (CopierConfig.Parse(once).Serialize() != once) throw new Exception("settings change when written and read back");
                return c.Accounts.Count + " account(s), " + c.Licences.Count + " licence(s), " + c.Commands.Count + " command(s)";
            });
            check("EA files", () =>
            {
                if (ex5 == null) throw new Exception("GALBENO Trade Copier.ex5 not found");
                if (ex4 == null) throw new Exception("GALBENO Trade Copier.ex4 not found");
                return "ex5 and ex4 found";
            });
            check("terminal scan", () => TerminalScanner.Scan(ex5, ex4).Count + " terminal(s) found");

            Console.WriteLine(failed == 0 ? "Self-test passed: " + total + " checks." : "Self-test FAILED: " + failed + " of " + total + " checks.");
            return failed == 0 ? 0 : 1;
        }
    }
}
