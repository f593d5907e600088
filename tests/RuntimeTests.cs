/*
 * Tests the Interpreter API from C#: startup, eval errors, pushing arguments and calling subs,
 * typed array results, reading SVs, disposal, convert, newobj and proxy classes. Every call
 * follows the same order: pushmark, then the pushes, then a call method. One static interpreter
 * serves these tests and CallbackTests.
 */
using System;
using System.Text;
using PerlRuntime;
using ZenneVik;
using Xunit;

// An interpreter serves one thread at a time.
[Collection("Perl")]
public class RuntimeTests
{
	/// <summary>
	/// Created once, when the class is first used. CallbackTests reaches it through using static.
	/// </summary>
	internal static Interpreter perl = Start(null);

	static Interpreter Start(string[] args)
	{
		Interpreter interp = null;
		// The constructor stores the new interpreter in the ref argument. The first test checks
		// that it is the same object that new returns.
		new Interpreter(ref interp, args, false);
		return interp;
	}

	/// <summary>
	/// Redefines sub t on each call, so the previous body is replaced, then calls it and converts
	/// the result with ToObject. An error reported through e is rethrown, and an empty result gives
	/// null.
	/// </summary>
	internal static object Run(string code, Interpreter interp = null)
	{
		interp = interp ?? perl;
		interp.eval("sub t { " + code + " }");
		Exception e;
		interp.pushmark();
		SV sv = interp.callobj(false, "t", out e);
		if (e != null)
			throw e;
		return sv == null ? null : sv.ToObject();
	}

	[Fact]
	public void StartFillsArgvAndSendsStderrToStdout()
	{
		Interpreter interp = null;
		// "--err2out" stays in @ARGV and also makes STDERR share STDOUT's file.
		Interpreter made = new Interpreter(ref interp, new[] {"a b", "--err2out"}, false);
		Assert.Same(made, interp);
		Assert.True(interp.IsAlive);
		Assert.Equal(0, Environment.ExitCode);
		Assert.Equal("a b|--err2out", Run("join '|', @ARGV", interp));
		// Matching device and inode numbers from stat show that both handles are the same file.
		Assert.Equal(1, Run("join(':', (stat STDERR)[0, 1]) eq join(':', (stat STDOUT)[0, 1]) ? 1 : 0", interp));
	}

	[Fact]
	public void EvalErrorsBecomePerlExceptions()
	{
		PerlException thrown = Assert.Throws<PerlException>(() => perl.eval("\ndie 'oops'"));
		Assert.Equal("oops", thrown.Message);
		Assert.Matches(@"^   at unknown in \(eval \d+\):line 2$", thrown.StackTrace);

		Exception e;
		// A message ending in a newline keeps it, and the stack is empty.
		perl.eval("die \"plain\\n\"", out e);
		Assert.Equal("plain\n", e.Message);
		Assert.Equal("", e.StackTrace);
		perl.eval("1", out e);
		Assert.Null(e);
	}

	[Fact]
	public void CallsTakeEveryKindOfArgument()
	{
		perl.eval("sub args { join '|', map { defined ? $_ : 'undef' } @_ } package Box; sub new { bless {}, $_[0] }");
		Exception e;
		perl.pushmark();
		perl.pushstr("sv");
		SV sv = perl.callobj(false, "args", out e);
		perl.pushmark();
		// true arrives as 1 and 'A' as "A", and ulong.MaxValue stays exact. An SV passes as its
		// own Perl value, a StringBuilder as its string, and null as undef.
		foreach (object o in new object[] {"s", true, 'A', (sbyte) -1, (short) -2, -3, -4L, (byte) 5,
				(ushort) 6, 7u, ulong.MaxValue, 1.5, 2.5f, -3.25m, sv, new StringBuilder("sb"), null})
			perl.pushobj(o);
		Assert.Equal("s|1|A|-1|-2|-3|-4|5|6|7|18446744073709551615|1.5|2.5|-3.25|sv|sb|undef",
			perl.callobj(false, "args", out e).ToObject());

		perl.eval("sub set { $main::set = $_[0] }");
		perl.pushmark();
		perl.pushobj(42);
		// callvoid returns nothing, so the effect is read back through $main::set; 42 comes back
		// as an int.
		perl.callvoid(false, "set", out e);
		Assert.Equal(42, Run("$main::set"));

		perl.pushmark();
		perl.pushstr("Box");
		// With true, new is called as a method on the pushed class name. The result is null when
		// it is not of the named package, as with "Other", and e stays null.
		Assert.NotNull(perl.callsv(true, "new", "Box", out e));
		perl.pushmark();
		perl.pushstr("Box");
		Assert.Null(perl.callsv(true, "new", "Other", out e));
		Assert.Null(e);
	}

	[Fact]
	public void CallarrayConvertsToTypedArrays()
	{
		perl.eval("sub list { @_ ? @_ : () } sub nested { ([1, 2], [3]) } sub days { ('Monday', 5) } sub ref { [7] }");
		Exception e;
		perl.pushmark();
		perl.pushobj(1);
		perl.pushobj("2");
		// The string "2" is converted to an int, giving {1, 2}.
		Assert.Equal(new[] {1, 2}, perl.callarray(false, "list", true, out e, typeof(int[])));
		perl.pushmark();
		// Each array reference becomes an inner int[].
		Assert.Equal(new[] {new[] {1, 2}, new[] {3}}, perl.callarray(false, "nested", true, out e, typeof(int[][])));
		perl.pushmark();
		// 'Monday' converts by name and 5 by number, giving Friday.
		Assert.Equal(new[] {DayOfWeek.Monday, DayOfWeek.Friday}, perl.callarray(false, "days", true, out e, typeof(DayOfWeek[])));
		perl.pushmark();
		// An empty list gives an empty array, not null.
		Assert.Equal(new string[0], perl.callarray(false, "list", true, out e, typeof(string[])));
		perl.pushmark();
		// With false, the one array reference that ref returns is read as the list, giving {7}.
		Assert.Equal(new[] {7}, perl.callarray(false, "ref", false, out e, typeof(int[])));
	}

	[Fact]
	public void PerlValuesReadAsDotNetValues()
	{
		Assert.Null(Run("undef"));
		Assert.Equal(42, Run("42"));
		// 1 << 40 is past int's range, so ToObject returns a long.
		Assert.Equal(1L << 40, Run("1 << 40"));
		Assert.Equal(1.5, Run("1.5"));
		Assert.Equal("x", Run("'x'"));

		AV av = (AV) Run("[1, 'b']");
		Assert.Equal(2, av.Count);
		Assert.Equal("b", (string) av[1]);

		SV obj = (SV) Run("bless {}, 'Box'");
		Assert.True(obj.IsDerivedFrom("Box"));
		Assert.False(obj.IsDerivedFrom("Other"));
		Assert.StartsWith("Box=HASH", obj.ToString());
		obj.Dump();

		// RV unwraps the reference to the scalar '12.5'. That scalar is no reference, so its own
		// RV is null. It reads as 12 for both integer forms, as 12.5 for the double, and as "12.5"
		// for the string.
		SV n = perl.newSV(((SV) ((SV) Run("\\ '12.5'")).RV).Address);
		Assert.Null(n.RV);
		Assert.True(perl.sv_2bool(n.Address));
		Assert.Equal(12, perl.sv_2iv(n.Address));
		Assert.Equal(12L, perl.sv_2i64(n.Address));
		Assert.Equal(12.5, perl.sv_2nv(n.Address));
		Assert.Equal("12.5", perl.sv_2pv(n.Address));
	}

	[Fact]
	public void OwnedValuesAreReleasedOnce()
	{
		Exception e;
		perl.eval("sub one { 1 }");
		perl.pushmark();
		SV sv = perl.callobj(false, "one", out e);
		// Disposing an owned SV drops its reference and zeroes Address. A second Dispose passes 0
		// to decref, which throws.
		sv.Dispose();
		Assert.Equal(0, sv.Address);
		Assert.Equal("Freeing already freed SV", Assert.Throws<ApplicationException>(() => sv.Dispose()).Message);
		Assert.Throws<ApplicationException>(() => perl.decref(0));
	}

	[Fact]
	public void ConvertTakesEnumNamesNumbersAndNull()
	{
		// Enums convert by name or number: 2 gives Tuesday, and null gives Sunday, the zero value.
		// An enum becomes its number, so Friday gives 5, and "2" becomes 2.0.
		Assert.Equal(DayOfWeek.Friday, Interpreter.convert(typeof(DayOfWeek), "Friday"));
		Assert.Equal(DayOfWeek.Tuesday, Interpreter.convert(typeof(DayOfWeek), 2));
		Assert.Equal(DayOfWeek.Sunday, Interpreter.convert(typeof(DayOfWeek), null));
		Assert.Equal(5, Interpreter.convert(typeof(int), DayOfWeek.Friday));
		Assert.Equal(2.0, Interpreter.convert(typeof(double), "2"));
	}

	[Fact]
	public void NewobjComesBackAsItsDotNetObject()
	{
		object target = new StringBuilder("t");
		// ToObject finds the object through extract_target and returns the very instance wrapped
		// by the WeakReference.
		SV sv = perl.newobj("Holder", new WeakReference(target), false);
		Assert.Same(target, sv.ToObject());
	}

	[Fact]
	public void BriefcaseProxiesAndReleasesItsPerlObject()
	{
		// DESTROY counts how many times a blessed object of the class is destroyed.
		perl.eval("sub ZenneVik::PDFBriefcase::DESTROY { $main::destroyed++ }");
		perl.eval("sub t { bless {}, 'ZenneVik::PDFBriefcase' }");
		Exception e;
		perl.pushmark();
		SV sv = perl.callobj(false, "t", out e);
		// ToObject finds the proxy class by package name, with :: turned into dots, and hands it
		// its own owned reference. Disposing sv therefore does not destroy the object. Two Dispose
		// calls on the proxy destroy it once.
		PDFBriefcase briefcase = Assert.IsType<PDFBriefcase>(sv.ToObject());
		sv.Dispose();
		Assert.Null(Run("$main::destroyed"));
		briefcase.Dispose();
		briefcase.Dispose();
		Assert.Equal(1, Run("$main::destroyed"));

		// Reads the interpreter that the proxy's assembly keeps in the static Interp field of its
		// __perl type, and checks that it can construct the class too.
		Interpreter own = (Interpreter) typeof(PDFBriefcase).Assembly.GetType("__perl").GetField("Interp").GetValue(null);
		own.pushmark();
		own.pushstr("ZenneVik::PDFBriefcase");
		Assert.NotNull(own.callsv(true, "new", "ZenneVik::PDFBriefcase", out e));
	}
}
