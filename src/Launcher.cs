/*
 * Starts the desktop application by reading a PowerShell script from the "desktop" folder beside
 * the executable and running it in a runspace on the main STA thread. Main turns its command-line
 * flags into script parameters. DesktopHost gives the runspace its host identity and keeps any
 * exit code the script sets, and Main returns that code once the script finishes. On failure, the
 * normal mode shows a message box, while the two test modes write to standard error; both return
 * 1.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;

internal sealed class DesktopHost : PSHost
{
    private readonly Guid id = Guid.NewGuid();
    public int ExitCode;

    public override Guid InstanceId { get { return id; } }
    public override string Name { get { return "WS Terminal"; } }
    public override Version Version { get { return new Version(1, 0); } }
    public override CultureInfo CurrentCulture { get { return CultureInfo.CurrentCulture; } }
    public override CultureInfo CurrentUICulture { get { return CultureInfo.CurrentUICulture; } }
    /// <summary>
    /// Returning null gives the script no host user-interface object to prompt or write through.
    /// </summary>
    public override PSHostUserInterface UI { get { return null; } }
    /// <summary>
    /// The stored code becomes the process exit code, because Main returns host.ExitCode after the
    /// runspace is disposed.
    /// </summary>
    public override void SetShouldExit(int code) { ExitCode = code; }
    public override void EnterNestedPrompt() { throw new NotSupportedException(); }
    public override void ExitNestedPrompt() { throw new NotSupportedException(); }
    public override void NotifyBeginApplication() { }
    public override void NotifyEndApplication() { }
}

internal static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        bool selfTest = false;
        bool uiSmoke = false;
        string requestedDataRoot = null;

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Any unrecognised argument throws into the catch block and exits with 1. So does
            // "--data-root" given as the last argument, because with args of length 1 the check i
            // + 1 < 1 fails.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--self-test") { selfTest = true; continue; }
                if (args[i] == "--ui-smoke") { uiSmoke = true; continue; }
                // A relative path resolves against the current working directory, and ++i consumes
                // the value so the loop skips it.
                if (args[i] == "--data-root" && i + 1 < args.Length) { requestedDataRoot = Path.GetFullPath(args[++i]); continue; }
                throw new ArgumentException("Unsupported launcher argument.");
            }

            string applicationRoot = AppDomain.CurrentDomain.BaseDirectory;
            string desktopScript = Path.Combine(applicationRoot, "desktop", "FollowTrade.ps1");
            if (!File.Exists(desktopScript)) throw new FileNotFoundException("Keep WS Terminal.exe together with the desktop folder.");

            DesktopHost host = new DesktopHost();
            using (Runspace runspace = RunspaceFactory.CreateRunspace(host))
            {
                // STA plus UseCurrentThread makes the script run on Main's own STA thread, which
                // Windows Forms code inside it needs.
                runspace.ApartmentState = ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();
                // The variable is set after Open and before Invoke, so the script can read it from
                // its first line.
                runspace.SessionStateProxy.SetVariable("FollowTradeApplicationRoot", applicationRoot);
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    // The parameters added next bind to this script block.
                    powerShell.AddScript(File.ReadAllText(desktopScript));
                    if (selfTest) powerShell.AddParameter("SelfTest");
                    if (uiSmoke) powerShell.AddParameter("UiSmokeTest");
                    if (requestedDataRoot != null) powerShell.AddParameter("DataRoot", requestedDataRoot);
                    Collection<PSObject> results = powerShell.Invoke();
                    foreach (PSObject result in results) Console.WriteLine(result);
                    // Any error record counts as failure, even when the invocation state is
                    // Completed.
                    if (powerShell.Streams.Error.Count > 0 || powerShell.InvocationStateInfo.State == PSInvocationState.Failed)
                    {
                        // Only the first error is kept, and it is printed only in the test modes.
                        string message = powerShell.Streams.Error.Count > 0 ? powerShell.Streams.Error[0].ToString() : "Desktop initialization failed.";
                        if (!selfTest && !uiSmoke) MessageBox.Show("WS Terminal could not initialize. Keep the complete application folder and use the same Windows account. Credentials have not been included in this message.", "WS Terminal", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        else Console.Error.WriteLine(message);
                        return 1;
                    }
                }
            }
            return host.ExitCode;
        }
        catch (Exception exception)
        {
            // The test modes print just the exception message.
            if (!selfTest && !uiSmoke) MessageBox.Show("WS Terminal could not initialize. Keep the complete application folder and use the same Windows account.", "WS Terminal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }
}
