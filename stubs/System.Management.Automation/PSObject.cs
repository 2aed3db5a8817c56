// Stand-in for PowerShell (System.Management.Automation): PowerShell has no runtime for net48 on Mono.
// See Runspaces/Runspace.cs for what the stand-in's pipeline can run.
using System;
using System.Runtime.Serialization;

namespace System.Management.Automation
{
    /// <summary>
    /// An object that a pipeline wrote out, around the .NET object itself.
    /// </summary>
    public class PSObject
    {
        private readonly object m_baseObject;

        public PSObject(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            m_baseObject = obj;
        }

        public object BaseObject
        {
            get { return m_baseObject; }
        }

        public override string ToString()
        {
            return m_baseObject == null ? string.Empty : m_baseObject.ToString();
        }
    }

    /// <summary>
    /// The base object of a PSObject made without one (never made here: the stand-in's scripts write only .NET objects).
    /// </summary>
    public class PSCustomObject
    {
        private PSCustomObject()
        {
        }
    }

    /// <summary>
    /// The errors a script stops with.
    /// </summary>
    [Serializable]
    public class RuntimeException : SystemException
    {
        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }

        public RuntimeException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected RuntimeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// A script named a command that the runspace does not know.
    /// </summary>
    [Serializable]
    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException()
        {
        }

        public CommandNotFoundException(string message) : base(message)
        {
        }

        protected CommandNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// A snap-in could not be loaded.
    /// </summary>
    [Serializable]
    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException()
        {
        }

        public PSSnapInException(string message) : base(message)
        {
        }

        protected PSSnapInException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
