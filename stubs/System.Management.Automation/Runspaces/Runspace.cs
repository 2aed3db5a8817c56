// Stand-in for PowerShell (System.Management.Automation): PowerShell has no runtime for net48 on Mono.
//
// What it supports: a runspace holds variables (SessionStateProxy.SetVariable/GetVariable); a pipeline runs
// a script of the plainest kind, one statement per line or per ';':
//   - comments (# …) and empty statements;
//   - assignments:            $name = <expression>
//   - output:                 Write-Output <expression> …, echo <expression>, or a bare <expression>
//   - return:                 return <expression>   (writes the value and stops the script)
//   - Write-Host, Write-Verbose, Write-Debug, Write-Warning: accepted, written nowhere
// where an expression is a 'single-quoted' or "double-quoted" string ($name and ${name} are put into
// double-quoted ones, as is the value of $(expression)), a number, $true, $false, $null, or a variable
// with optional .Property steps ($setupctx.Web.Title). Commands added as Command objects run the same way: Write-Output with its
// arguments, a script command as a script. Any other command throws CommandNotFoundException, as
// PowerShell does for a command it does not know; no snap-in or module can be loaded.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// Where pipelines run: it holds the variables they see.
    /// </summary>
    public class Runspace : IDisposable
    {
        private readonly SessionStateProxy m_sessionStateProxy = new SessionStateProxy();
        private bool m_opened;
        private bool m_disposed;

        internal Runspace()
        {
        }

        public SessionStateProxy SessionStateProxy
        {
            get { return m_sessionStateProxy; }
        }

        public void Open()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException("Runspace");
            }
            if (m_opened)
            {
                throw new InvalidOperationException("The runspace is already open.");
            }
            m_opened = true;
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        public Pipeline CreatePipeline(string command)
        {
            Pipeline pipeline = new Pipeline(this);
            pipeline.Commands.AddScript(command);
            return pipeline;
        }

        public void Dispose()
        {
            m_disposed = true;
            m_opened = false;
        }

        internal void EnsureOpen()
        {
            if (!m_opened)
            {
                throw new InvalidOperationException("The runspace is not open. Call Open() before invoking a pipeline.");
            }
        }
    }

    /// <summary>
    /// Makes runspaces.
    /// </summary>
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            if (initialSessionState == null)
            {
                throw new ArgumentNullException("initialSessionState");
            }
            return new Runspace();
        }
    }

    /// <summary>
    /// What a runspace starts with. The stand-in has no snap-ins or modules to import.
    /// </summary>
    public class InitialSessionState
    {
        private bool m_throwOnRunspaceOpenError;

        private InitialSessionState()
        {
        }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public bool ThrowOnRunspaceOpenError
        {
            get { return m_throwOnRunspaceOpenError; }
            set { m_throwOnRunspaceOpenError = value; }
        }

        /// <summary>
        /// No snap-in is installed here: throws PSSnapInException, as PowerShell does for a snap-in it cannot find.
        /// </summary>
        public PSSnapInInfo ImportPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            throw new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
        }
    }

    /// <summary>
    /// The variables of a runspace.
    /// </summary>
    public class SessionStateProxy
    {
        private readonly Dictionary<string, object> m_variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SessionStateProxy()
        {
        }

        public void SetVariable(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            m_variables[name.TrimStart('$')] = value;
        }

        public object GetVariable(string name)
        {
            object value;
            return m_variables.TryGetValue((name ?? "").TrimStart('$'), out value) ? value : null;
        }
    }

    /// <summary>
    /// Commands run one after the other in a runspace; Invoke gives what they wrote out.
    /// </summary>
    public class Pipeline : IDisposable
    {
        private readonly Runspace m_runspace;
        private readonly CommandCollection m_commands = new CommandCollection();
        private bool m_invoked;

        internal Pipeline(Runspace runspace)
        {
            m_runspace = runspace;
        }

        public CommandCollection Commands
        {
            get { return m_commands; }
        }

        public Collection<PSObject> Invoke()
        {
            m_runspace.EnsureOpen();
            if (m_invoked)
            {
                throw new InvalidOperationException("A pipeline can be invoked only once.");
            }
            m_invoked = true;
            List<object> output = new List<object>();
            ScriptRunner runner = new ScriptRunner(m_runspace.SessionStateProxy, output);
            foreach (Command command in m_commands)
            {
                runner.Run(command);
            }
            Collection<PSObject> result = new Collection<PSObject>();
            foreach (object value in output)
            {
                result.Add(value == null ? null : new PSObject(value));
            }
            return result;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A command of a pipeline: a cmdlet name or a script, with its parameters.
    /// </summary>
    public class Command
    {
        private readonly string m_commandText;
        private readonly bool m_isScript;
        private readonly CommandParameterCollection m_parameters = new CommandParameterCollection();

        public Command(string command) : this(command, false)
        {
        }

        public Command(string command, bool isScript)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            m_commandText = command;
            m_isScript = isScript;
        }

        public string CommandText
        {
            get { return m_commandText; }
        }

        public bool IsScript
        {
            get { return m_isScript; }
        }

        public CommandParameterCollection Parameters
        {
            get { return m_parameters; }
        }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        internal CommandCollection()
        {
        }

        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }
    }

    /// <summary>
    /// A parameter of a command: a name (null for a positional one) and a value.
    /// </summary>
    public sealed class CommandParameter
    {
        private readonly string m_name;
        private readonly object m_value;

        public CommandParameter(string name, object value)
        {
            m_name = name;
            m_value = value;
        }

        public string Name
        {
            get { return m_name; }
        }

        public object Value
        {
            get { return m_value; }
        }
    }

    public sealed class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }
}

namespace System.Management.Automation
{
    /// <summary>
    /// A snap-in that was imported (never made here: no snap-in is installed).
    /// </summary>
    public sealed class PSSnapInInfo
    {
        private PSSnapInInfo()
        {
        }
    }
}
