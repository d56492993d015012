using System;
using System.IO;
using System.Linq;
using System.Reflection;

// Startet eine statische Methode der Tests in einem eigenen Prozess: Kind.exe Typ Methode [Argumente].
internal static class Program
{
	private static int Main(string[] args)
	{
		Assembly tests = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests.dll"));
		MethodInfo methode = tests.GetType(args[0], true).GetMethod(args[1]);
		return (int)methode.Invoke(null, new object[] { args.Skip(2).ToArray() });
	}
}
