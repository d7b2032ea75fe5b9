// Stand-in for the native host program that loads DumaThermAccess.dll and calls its DTSF_*
// exports. It reads one call a line from standard input, "DTSF_Name [argument]", finds the export
// by the name in its DllExportAttribute and prints "DTSF_Name(argument) -> result".
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RGiesecke.DllExport;

namespace DumaThermAccess
{
    internal static class Program
    {
        private static void Main()
        {
            MethodInfo[] exports = typeof(SampleFeeder).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(method => method.GetCustomAttribute<DllExportAttribute>() != null)
                .ToArray();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts[0].Length == 0) continue;
                string name = parts[0];
                string argument = (parts.Length > 1) ? parts[1].Trim() : "";
                MethodInfo export = exports.FirstOrDefault(method => method.GetCustomAttribute<DllExportAttribute>().ExportName == name);
                if (export == null)
                {
                    Console.WriteLine("{0}: no such export", name);
                    continue;
                }
                ParameterInfo[] parameters = export.GetParameters();
                object[] arguments;
                try
                {
                    if (parameters.Length == 0 && argument.Length > 0) throw new FormatException();
                    Type type = (parameters.Length > 0) ? parameters[0].ParameterType : null;
                    arguments = (type == null) ? new object[0]
                              : new[] { type.IsEnum ? Enum.Parse(type, argument) : Convert.ChangeType(argument, type, CultureInfo.InvariantCulture) };
                }
                catch (Exception)
                {
                    Console.WriteLine("{0}: cannot take \"{1}\" as its argument", name, argument);
                    continue;
                }
                object result = export.Invoke(null, arguments);
                Console.WriteLine((export.ReturnType == typeof(void)) ? "{0}({1})" : "{0}({1}) -> {2}", name, argument, result);
            }
        }
    }
}
