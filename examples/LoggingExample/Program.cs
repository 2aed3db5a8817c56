namespace BrineRia.Examples.Logging
{
    using System;
    using BrineRia.Common.Logging;

    /// <summary>
    /// Gets a logger from the factory that App.config names and writes an entry at each level.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ILog log = LogFactory.GetLogger(args.Length > 0 ? args[0] : typeof(Program).FullName);
            log.Debug("debug entry");
            log.Info("info entry");
            log.Warn("warn entry");
            log.Error("error entry", new InvalidOperationException("sample failure"));
        }
    }
}
