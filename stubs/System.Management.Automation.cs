// Stand-in for PowerShell's engine, not served for .NET Framework: only what Launcher.cs calls.
// Invoke runs the script in pwsh from PATH.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;

namespace System.Management.Automation.Host
{
    public abstract class PSHostUserInterface { }

    public abstract class PSHost
    {
        public abstract Guid InstanceId { get; }
        public abstract string Name { get; }
        public abstract Version Version { get; }
        public abstract CultureInfo CurrentCulture { get; }
        public abstract CultureInfo CurrentUICulture { get; }
        public abstract PSHostUserInterface UI { get; }
        public abstract void SetShouldExit(int exitCode);
        public abstract void EnterNestedPrompt();
        public abstract void ExitNestedPrompt();
        public abstract void NotifyBeginApplication();
        public abstract void NotifyEndApplication();
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { UseCurrentThread }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(PSHost host) { return new Runspace(host); }
    }

    public sealed class SessionStateProxy
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>();

        public void SetVariable(string name, object value) { Variables[name] = value; }
    }

    public sealed class Runspace : IDisposable
    {
        internal readonly PSHost Host;
        public readonly SessionStateProxy SessionStateProxy = new SessionStateProxy();
        // Unused: pwsh has threads of its own.
        public ApartmentState ApartmentState;
        /// <summary>
        /// ThreadOptions is ignored too, whereas in PowerShell UseCurrentThread runs commands on
        /// the calling thread.
        /// </summary>
        public PSThreadOptions ThreadOptions;

        internal Runspace(PSHost host) { Host = host; }

        /// <summary>
        /// Open does nothing here, whereas PowerShell's Open must be called before the runspace can
        /// run commands.
        /// </summary>
        public void Open() { }
        public void Dispose() { }
    }
}

namespace System.Management.Automation
{
    public enum PSInvocationState { NotStarted, Completed, Failed }

    public sealed class PSInvocationStateInfo
    {
        public PSInvocationState State;
    }

    public sealed class PSDataStreams
    {
        /// <summary>
        /// Errors are message strings here, while PowerShell's Streams.Error holds ErrorRecord
        /// objects.
        /// </summary>
        public readonly Collection<string> Error = new Collection<string>();
    }

    public sealed class PSObject
    {
        private readonly object baseObject;

        public PSObject(object obj) { baseObject = obj; }

        public override string ToString() { return baseObject.ToString(); }
    }

    public sealed class PowerShell : IDisposable
    {
        // Runs the script from stdin with the parameters in $p; each error's message goes to stderr
        // ending in a NUL, as it may span lines. exit N ends pwsh with N.
        private const string Wrapper = "try { & ([scriptblock]::Create([Console]::In.ReadToEnd())) @p 2>&1 | ForEach-Object { if ($_ -is [Management.Automation.ErrorRecord]) { [Console]::Error.Write([string]$_ + [char]0) } else { $_ } } } catch { [Console]::Error.Write([string]$_ + [char]0) }; exit 0";
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private string script;
        public Runspace Runspace;
        public readonly PSDataStreams Streams = new PSDataStreams();
        public readonly PSInvocationStateInfo InvocationStateInfo = new PSInvocationStateInfo();

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddScript(string script) { this.script = script; return this; }
        public PowerShell AddParameter(string parameterName) { return AddParameter(parameterName, true); }
        public PowerShell AddParameter(string parameterName, object value) { parameters[parameterName] = value; return this; }

        public Collection<PSObject> Invoke()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("pwsh");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Values travel in environment variables, so no quoting can cut a path short.
            string command = "$p = @{}; ";
            // Variable and parameter values reach the script as strings made by ToString, unlike
            // PowerShell, which passes the objects themselves.
            foreach (KeyValuePair<string, object> variable in Runspace.SessionStateProxy.Variables)
            {
                startInfo.EnvironmentVariables["PSSTUB_VARIABLE_" + variable.Key] = variable.Value.ToString();
                command += "$" + variable.Key + " = $env:PSSTUB_VARIABLE_" + variable.Key + "; ";
            }
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                startInfo.EnvironmentVariables["PSSTUB_PARAMETER_" + parameter.Key] = parameter.Value.ToString();
                // A switch, added without a value, is present.
                command += "$p." + parameter.Key + (parameter.Value is bool ? " = $true; " : " = $env:PSSTUB_PARAMETER_" + parameter.Key + "; ");
            }
            startInfo.Arguments = "-NoProfile -NonInteractive -Command \"" + command + Wrapper + "\"";

            Collection<PSObject> results = new Collection<PSObject>();
            using (Process process = Process.Start(startInfo))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(script);
                process.StandardInput.Close();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null) results.Add(new PSObject(line));
                process.WaitForExit();
                foreach (string error in errors.Result.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries)) Streams.Error.Add(error);
                if (process.ExitCode != 0) Runspace.Host.SetShouldExit(process.ExitCode);
            }
            InvocationStateInfo.State = PSInvocationState.Completed;
            return results;
        }

        public void Dispose() { }
    }
}
