using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Application and assembly information.
    /// </summary>
    public static class AppUtils
    {
        /// <summary>
        /// The directory of the application (configuration) file.
        /// </summary>
        public static string ApplicationDirectory
        {
            get { return PathUtility.ApplicationDirectory; }
        }

        /// <summary>
        /// Name, version and file version of the calling assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetFullVersion()
        {
            // NoInlining keeps this method as its own frame, so GetCallingAssembly names the
            // caller's assembly and not that of the caller's caller.
            return GetFullVersion(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Name, version and file version of the assembly that declares <paramref name="type"/>.
        /// </summary>
        public static string GetFullVersion(Type type)
        {
            return GetFullVersion(type.Assembly);
        }

        /// <summary>
        /// Name, version and file version of <paramref name="assembly"/>, e.g. "BrineRia.Common 1.0.0.0 (file version 1.0.2.3)".
        /// </summary>
        public static string GetFullVersion(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            string fileVersion = GetFileVersion(assembly);
            if (fileVersion == null)
            {
                return string.Format("{0} {1}", name.Name, name.Version);
            }
            return string.Format("{0} {1} (file version {2})", name.Name, name.Version, fileVersion);
        }

        /// <summary>
        /// The assembly version of the assembly that declares <paramref name="type"/>.
        /// </summary>
        public static string GetVersion(Type type)
        {
            return type.Assembly.GetName().Version.ToString();
        }

        private static string GetFileVersion(Assembly assembly)
        {
            // CustomAttributeData also works for reflection-only assemblies
            foreach (CustomAttributeData data in CustomAttributeData.GetCustomAttributes(assembly))
            {
                // Matched by full name, because a reflection-only attribute type is loaded
                // separately and would not equal typeof(AssemblyFileVersionAttribute).
                if (data.AttributeType.FullName == typeof(AssemblyFileVersionAttribute).FullName && data.ConstructorArguments.Count == 1)
                {
                    // Null when the argument is not a string.
                    return data.ConstructorArguments[0].Value as string;
                }
            }
            // The file's version resource is the fallback. It needs a normally loaded assembly
            // with a file on disk, so an in-memory assembly gives null.
            if (!assembly.ReflectionOnly && !string.IsNullOrEmpty(assembly.Location))
            {
                return FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            }
            return null;
        }
    }
}
