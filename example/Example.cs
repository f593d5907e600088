using System;
using System.IO;
using PerlRuntime;

/// <summary>
/// Example.exe SCRIPT [ARGS...]: evaluates SCRIPT with ARGS in @ARGV, then prints what its sub
/// main returns.
/// </summary>
class Example
{
	// Named so that the component's assembly is loaded when the script's object comes back.
	static readonly Type briefcase = typeof(ZenneVik.PDFBriefcase);

	static int Main(string[] argv)
	{
		try {
			string[] args = new string[argv.Length - 1];
			Array.Copy(argv, 1, args, 0, args.Length);
			Interpreter perl = null;
			new Interpreter(ref perl, args, false);
			// Perl's messages name the script and its lines.
			perl.eval("#line 1 \"" + argv[0] + "\"\n" + File.ReadAllText(argv[0]));

			Exception e;
			perl.pushmark();
			SV sv = perl.callobj(false, "main", out e);
			if (e != null)
				throw e;
			object result = (sv == null ? null : sv.ToObject());
			Console.WriteLine("main returned {0} ({1})", result,
				result == null ? "null" : result.GetType().FullName);
			if (result is IDisposable)
				((IDisposable) result).Dispose();
			return 0;
		}
		catch (Exception e) {
			Console.Error.WriteLine(e.Message);
			Console.Error.WriteLine(e.StackTrace);
			return 1;
		}
	}
}
