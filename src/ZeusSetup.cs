/*
 * Checks the installer payload embedded in this executable against a fixed SHA-256, extracts it
 * into a fresh temporary folder, runs its PowerShell install script and returns that script's exit
 * code. The steps depend on one another in order: the hash is taken over the same in-memory bytes
 * that are later unzipped, and the folder is deleted only after the script exits. Any exception is
 * shown in a message box and becomes exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class ZeusSetup
{
    /// <summary>
    /// Lowercase hex, 64 characters, because the computed text is compared ordinally against it.
    /// </summary>
    private const string ExpectedPayloadSha256 = "a2b34ab2e7aed50d652601704d97177b898c83594504ee946e37012ac82ca5e4";

    [STAThread]
    private static int Main()
    {
        // Both calls must run before any window exists, including the error message box.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            byte[] payload;
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZeusPayload.zip"))
            {
                if (input == null)
                {
                    throw new InvalidDataException("Setup payload is missing.");
                }

                using (var memory = new MemoryStream())
                {
                    // Buffering the whole resource lets the exact bytes that were hashed be the
                    // ones extracted.
                    input.CopyTo(memory);
                    payload = memory.ToArray();
                }
            }

            string actual;
            using (var sha = SHA256.Create())
            {
                var text = new System.Text.StringBuilder();
                // Each byte becomes two lowercase hex digits, so 0xA2 turns into "a2".
                foreach (var b in sha.ComputeHash(payload))
                {
                    text.Append(b.ToString("x2"));
                }
                actual = text.ToString();
            }

            if (!string.Equals(actual, ExpectedPayloadSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Zeus setup integrity check failed. The installer may be damaged or modified.");
            }

            // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
            var extractRoot = Path.Combine(Path.GetTempPath(), "Zeus-Setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractRoot);
            try
            {
                using (var stream = new MemoryStream(payload))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var destination = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        // Adding the separator also rejects the root itself and siblings sharing
                        // its prefix: a root ending "Zeus-Setup-ab" would otherwise accept a path
                        // under "Zeus-Setup-abc".
                        if (!destination.StartsWith(Path.GetFullPath(extractRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Invalid installer file path.");
                        }
                        // An empty Name means the entry path ends in a slash, so it is a directory
                        // entry.
                        if (entry.Name.Length == 0)
                        {
                            Directory.CreateDirectory(destination);
                        }
                        else
                        {
                            // Parent folders are created here because the archive may not list
                            // them as separate entries.
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            using (var input = entry.Open())
                            using (var output = File.Create(destination))
                            {
                                input.CopyTo(output);
                            }
                        }
                    }
                }

                // The script path is quoted so temporary paths with spaces still work; the script
                // must sit at the archive root.
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(extractRoot, "Install-Zeus.ps1") + "\"");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = extractRoot;
                var process = Process.Start(psi);
                if (process == null)
                {
                    throw new InvalidOperationException("Could not start the Zeus installer.");
                }
                // Waiting keeps the folder in place until the script finishes.
                process.WaitForExit();
                return process.ExitCode;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the exit code or the
                // original exception.
                try { Directory.Delete(extractRoot, true); } catch { }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Zeus PC Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
