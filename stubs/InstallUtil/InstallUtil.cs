// Stand-in for the .NET Framework's InstallUtil: Mono's installutil.exe hands no command line to
// the installers it runs (their Context stays null). This one runs each installer of an assembly
// that has RunInstaller(true), with its Context made from the "/NAME=value" arguments.
// Usage: mono InstallUtil.exe /NAME=value ... assembly.dll
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

public class InstallUtil
{
	public static int Main(string[] args)
	{
		List<string> parameters = new List<string>();
		string assemblyPath = null;
		foreach (string arg in args)
		{
			if (arg.StartsWith("/") || arg.StartsWith("-"))
			{
				parameters.Add(arg.Substring(1));
			}
			else
			{
				assemblyPath = arg;
			}
		}
		try
		{
			foreach (Type t in Assembly.LoadFrom(assemblyPath).GetTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute));
				if (t.IsSubclassOf(typeof(Installer)) && run != null && run.RunInstaller)
				{
					Installer installer = (Installer)Activator.CreateInstance(t);
					installer.Context = new InstallContext(null, parameters.ToArray());
					Hashtable state = new Hashtable();
					installer.Install(state);
					installer.Commit(state);
					Console.WriteLine("{0}: installed.", t.FullName);
				}
			}
		}
		catch (Exception e)
		{
			Console.Error.WriteLine("{0}: {1}", e.GetType().FullName, e.Message);
			return 1;
		}
		return 0;
	}
}
