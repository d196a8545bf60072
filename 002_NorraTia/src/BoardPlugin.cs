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
            if (log == null)
            {
                log = DummyLogger.Instance;
            }
			// A type built into this executable wins. The files are compiled only when classname
			// is not found here.
			Type ClassType = Assembly.GetExecutingAssembly().GetType(classname);
            string classid;
            if (ClassType == null)
            {
                using (CSharpCodeProvider provider = new CSharpCodeProvider())
                {
                    var param = new CompilerParameters();
                    param.ReferencedAssemblies.Add("system.dll");
                    // Referencing the running executable lets plugin sources derive from BoardBase
                    // and use VersionAttribute.
                    param.ReferencedAssemblies.Add(Assembly.GetExecutingAssembly().Location);
                    param.GenerateInMemory = true; 
                    param.GenerateExecutable = false;
                    param.IncludeDebugInformation = false;
                    CompilerResults cr = provider.CompileAssemblyFromFile(param, filenames);
                    // Errors also holds warnings, so a warning alone stops the load. Only the
                    // first entry is logged and thrown.
                    if (cr.Errors.Count > 0)
                    {
                        log.WriteLine("");
                        log.WriteLine("Compile error");
                        log.WriteLine(cr.Errors[0].FileName);
                        log.WriteLine("At line " + cr.Errors[0].Line.ToString());
                        log.WriteLine(cr.Errors[0].ErrorText);
                        log.WriteLine("");
                        throw new Exception("Plugin compile error " + cr.Errors[0].ErrorText );
                    }
			        // classname must be the full namespace-qualified name. Otherwise GetType gives
			        // null, which is rejected below.
			        ClassType = cr.CompiledAssembly.GetType(classname);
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
			VersionAttribute ver = ClassType.GetCustomAttributes(typeof(VersionAttribute), true).Cast<VersionAttribute>().FirstOrDefault();

			// The class needs a public parameterless constructor.
			Object obj = Activator.CreateInstance(ClassType, null);
            BoardBase b = obj as BoardBase;
            if (b != null)
            {
                log.WriteLine("Using class '" + classname + "' from " + classid);
            }
			else
			{
				throw new Exception("'" + classname  + "' is not derived from 'BoardBase'");
            }
			// A class without VersionAttribute gets "0.0.0".
			b.Version = ver != null ? ver.Version : "0.0.0";

			return b;
        }
    }
}
