/*
 * Builds gpg key rings once per test run and runs gpg for the tests. The first read of Public or
 * Secret runs Make: in a fresh gpg home it makes Alice and Bob, each with a primary signing key
 * and an encryption subkey locked by Passphrase, then exports the public and secret rings to files
 * in that home. Gpg runs in batch mode against the same home, so tests can check the plug-in's
 * output with gpg and feed gpg's output to the plug-in.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace AutoMate.Plugins.Cryptography.Tests
{
    /// <summary>
    /// Key rings made with gpg once per test run: Alice and Bob, each with an encryption subkey,
    /// both locked by Passphrase. Gpg runs against Home, where the same keys live.
    /// </summary>
    public static class KeyRings
    {
        public const string Passphrase = "ring-pass";
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "keyrings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy runs Make once, on the first read of Public or Secret, and every later read gets
        /// the same two paths.
        /// </summary>
        private static readonly Lazy<string[]> pair = new Lazy<string[]>(Make);

        /// <summary>The public ring file.</summary>
        public static string Public { get { return pair.Value[0]; } }

        /// <summary>The secret ring file.</summary>
        public static string Secret { get { return pair.Value[1]; } }

        /// <summary>Runs gpg in Home; returns its exit code, with what it printed in output.</summary>
        public static int Gpg(out string output, params string[] args)
        {
            // --pinentry-mode loopback lets --passphrase supply key passwords without a prompt,
            // and --trust-model always lets the new keys be used without setting trust.
            var start = new ProcessStartInfo("gpg", "--homedir \"" + Home + "\" --batch --yes --pinentry-mode loopback --trust-model always "
                                                    + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read here, so
                // a full error pipe cannot block gpg while this side waits on output.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                output += error.Result;
                return process.ExitCode;
            }
        }

        private static string[] Make()
        {
            Directory.CreateDirectory(Home);
            string output;
            foreach (var user in new[] { "Alice <alice@example.com>", "Bob <bob@example.com>" })
            {
                Check(Gpg(out output, "--passphrase", Passphrase, "--quick-gen-key", user, "rsa2048", "sign", "never"), output);
                Check(Gpg(out output, "--list-keys", "--with-colons", user), output);
                // Takes the tenth colon-separated field of the first "fpr:" line, the primary
                // key's fingerprint, which the subkey command needs.
                var fingerprint = output.Split('\n')[Array.FindIndex(output.Split('\n'), l => l.StartsWith("fpr:"))].Split(':')[9];
                // The encryption subkey is added under the primary key, so each user has a signing
                // key and an encryption key.
                Check(Gpg(out output, "--passphrase", Passphrase, "--quick-add-key", fingerprint, "rsa2048", "encr", "never"), output);
            }
            // Exports go to files in Home, so the plug-in reads ring files that hold the same keys
            // gpg uses.
            var rings = new[] { Path.Combine(Home, "pubring.pkr"), Path.Combine(Home, "secring.skr") };
            Check(Gpg(out output, "--output", rings[0], "--export"), output);
            // The secret export needs the passphrase to unlock the keys through loopback.
            Check(Gpg(out output, "--passphrase", Passphrase, "--output", rings[1], "--export-secret-keys"), output);
            return rings;
        }

        private static void Check(int exitCode, string output)
        {
            if (exitCode != 0) throw new InvalidOperationException("gpg failed: " + output);
        }
    }
}
