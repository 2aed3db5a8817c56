/*
 * Pass-through to LogFactory: Init ensures the logging factory exists, and GetLog fetches a logger
 * by type or name.
 */
using System;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    public sealed class LogConfiguration
    {
        static LogConfiguration()
		{
		}

        public static void Init() { LogFactory.EnsureFactory(); }

        public static ILog GetLog(Type type) { return LogFactory.GetLogger(type); }
        public static ILog GetLog(String name) { return LogFactory.GetLogger(name); }
    }
}
