// Stand-in for RGiesecke.DllExport.DllExportAttribute from the UnmanagedExports package, which the
// registry here does not serve. On Windows that package's build step turns each marked method into
// a native stdcall export; here nothing rewrites the DLL, and example/ resolves the exports by the
// name kept in ExportName instead.
using System;
using System.Runtime.InteropServices;

namespace RGiesecke.DllExport
{
    /// <summary>
    /// Marks a static method as a native export under the given name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class DllExportAttribute : Attribute
    {
        public DllExportAttribute(string exportName, CallingConvention callingConvention)
        {
            ExportName = exportName;
        }

        public string ExportName { get; private set; }
    }
}
