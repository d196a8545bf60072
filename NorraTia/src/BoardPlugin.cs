/*
 * Creates a BoardBase by class name. The running assembly is searched first; only if the type is
 * absent there are the given C# source files compiled in memory, with references to System and the
 * running assembly, and the type is looked up in the result. The chosen source is logged and the
 * class's VersionAttribute, if any, sets Version. A compile error, a missing type or a class not
 * derived from BoardBase each end in an exception.
 */
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;

namespace NorraTia
{
    class BoardPlugin
	{
		public static BoardBase Create(string[] filenames, string classname, ILogger log)
		{
            // A null logger is replaced so the WriteLine calls below need no checks.
            if (log == null)
            {
                log = DummyLogger.Instance;
            }
			// A built-in class wins, and then filenames are never compiled.
			Type ClassType = Assembly.GetExecutingAssembly().GetType(classname);
            string classid;
            if (ClassType == null)
            {
                using (CSharpCodeProvider provider = new CSharpCodeProvider())
                {
                    var param = new CompilerParameters();
                    param.ReferencedAssemblies.Add("system.dll");
                    // Referencing the running assembly lets plugin source derive from BoardBase
                    // and use its other types.
                    param.ReferencedAssemblies.Add(Assembly.GetExecutingAssembly().Location);
                    param.GenerateInMemory = true; 
                    param.GenerateExecutable = false;
                    param.IncludeDebugInformation = false;
                    CompilerResults cr = provider.CompileAssemblyFromFile(param, filenames);
                    // Errors also holds warnings, which do not stop the load. Only the first error
                    // is logged and thrown.
                    if (cr.Errors.HasErrors)
                    {
                        CompilerError err = cr.Errors.Cast<CompilerError>().First(e => !e.IsWarning);
                        log.WriteLine("");
                        log.WriteLine("Compile error");
                        log.WriteLine(err.FileName);
                        log.WriteLine("At line " + err.Line.ToString());
                        log.WriteLine(err.ErrorText);
                        log.WriteLine("");
                        throw new Exception("Plugin compile error " + err.ErrorText );
                    }
			        ClassType = cr.CompiledAssembly.GetType(classname);
                    // Joined file names only label the log line below.
                    classid = string.Join(", ", filenames);
                }
			}
            else
            {
                classid = "[" + Assembly.GetExecutingAssembly().FullName + "]";
            }
            if (ClassType == null)
            {
				throw new Exception("Type '" + classname + "' not found");
            }
			// The inherit flag lets an attribute on a base class count; the first found is used.
			VersionAttribute ver = ClassType.GetCustomAttributes(typeof(VersionAttribute), true).Cast<VersionAttribute>().FirstOrDefault();

			// Activator with no arguments needs a public parameterless constructor; the as-cast
			// yields null for any other type, which leads to the exception below.
			BoardBase b = Activator.CreateInstance(ClassType, null) as BoardBase;
            if (b != null)
            {
                log.WriteLine("Using class '" + classname + "' from " + classid);
            }
			else
			{
				throw new Exception("'" + classname  + "' is not derived from 'BoardBase'");
            }
			b.Version = ver != null ? ver.Version : "0.0.0";

			return b;
        }
    }
}
