/*
 * Tests that Perl code reaches .NET through the PerlNET:: functions: construction, calls, members,
 * arrays, enumeration, truth and number contexts, newobj targets and exceptions. Every test runs
 * on the interpreter shared with RuntimeTests, mostly through its Run helper. Fixture's statics
 * keep the values Perl stores in them for the rest of the run.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using PerlRuntime;
using Xunit;
using static RuntimeTests;

/// <summary>
/// Perl reaches this type by the name 'Fixture'. The two Which overloads differ only in string
/// versus object, so the one that answers shows how an argument was typed.
/// </summary>
public class Fixture
{
	public string Field = "field";
	public static int Count;
	public static DayOfWeek Day { get; set; }
	public static string Which(string s) { return "string"; }
	public static string Which(object o) { return "object"; }
}

/// <summary>
/// Shares a collection with RuntimeTests, so no test here runs in parallel with those on the one
/// interpreter.
/// </summary>
[Collection("Perl")]
public class CallbackTests
{
	[Fact]
	public void PerlCreatesAndCallsDotNet()
	{
		Assert.Equal(typeof(StringBuilder), Run("PerlNET::typeof('System.Text.StringBuilder')"));
		// Quoting $sb stringifies the builder, which gives "ab" once Append has run.
		Assert.Equal("ab", Run("my $sb = PerlNET::ctor('System.Text.StringBuilder', 'a'); PerlNET::call($sb, 'Append', 'b'); \"$sb\""));
		// Max returns an int, and ToObject gives back an int for any integer in int range, so 3
		// compares equal as an int.
		Assert.Equal(3, Run("PerlNET::call_static('System.Math', 'Max', 2, 3)"));
		Assert.Equal(DayOfWeek.Friday, Run("PerlNET::enum_value('System.DayOfWeek', 'Friday')"));
	}

	[Fact]
	public void ConstructorsNeedAMatchOrADelegate()
	{
		// 1.5 arrives as a double, and no StringBuilder constructor takes one, so ctor dies; the
		// eval catches it, and "$@" returns the message.
		Assert.Contains("No constructor for System.Text.StringBuilder(System.Double) found",
			(string) Run("eval { PerlNET::ctor('System.Text.StringBuilder', 1.5) }; \"$@\""));
		// For a delegate type, ctor takes a target object and a method name. Invoke then calls the
		// builder's ToString, which gives "x".
		Assert.Equal("x", Run("my $d = PerlNET::ctor('System.Func`1[System.String]', PerlNET::ctor('System.Text.StringBuilder', 'x'), 'ToString'); PerlNET::call($d, 'Invoke')"));
	}

	[Fact]
	public void CallsFallBackToPropertyThenField()
	{
		// Length is no method, so call falls back to the property and gives 2. Field is neither a
		// method nor a property, so it falls back to the field.
		Assert.Equal(2, Run("PerlNET::call(PerlNET::ctor('System.Text.StringBuilder', 'ab'), 'Length')"));
		Assert.Equal("field", Run("PerlNET::call(PerlNET::ctor('Fixture'), 'Field')"));
		Assert.Contains("Can't locate public method Nope() for System.Text.StringBuilder",
			(string) Run("eval { PerlNET::call(PerlNET::ctor('System.Text.StringBuilder'), 'Nope') }; \"$@\""));
	}

	[Fact]
	public void ShortTypeNamesGoThroughTheNamespaces()
	{
		// The namespaces registered for package Short are searched for a short name. StringBuilder
		// is found in System.Text. The next line, also in Short, finds Nothing in neither
		// namespace.
		Assert.Equal(typeof(StringBuilder), Run("package Short; PerlNET::namespace('System.IO', 'System.Text'); PerlNET::typeof('StringBuilder')"));
		Assert.Contains("Can't locate type Nothing", (string) Run("package Short; eval { PerlNET::typeof('Nothing') }; \"$@\""));
	}

	[Fact]
	public void TypedNullsPickOverloads()
	{
		// A typed null of System.String selects Which(string); plain undef goes to Which(object).
		Assert.Equal("string object", Run("join ' ', PerlNET::call_static('Fixture', 'Which', PerlNET::null('System.String')), PerlNET::call_static('Fixture', 'Which', undef)"));
	}

	[Fact]
	public void PerlReadsAndWritesPropertiesAndFields()
	{
		// Setting Length to 2 cuts "abc" to "ab". The strings 'Friday' and '7' are converted to
		// the property's DayOfWeek type and the field's int type.
		Assert.Equal("ab,new,Friday,7", Run(@"
			my $sb = PerlNET::ctor('System.Text.StringBuilder', 'abc');
			PerlNET::prop_store($sb, 'Length', 2);
			my $f = PerlNET::ctor('Fixture');
			PerlNET::prop_store($f, 'Field', 'new');
			PerlNET::prop_store_static('Fixture', 'Day', 'Friday');
			PerlNET::prop_store_static('Fixture', 'Count', '7');
			join ',', $sb, PerlNET::prop_fetch($f, 'Field'), PerlNET::prop_fetch_static('Fixture', 'Day'),
				PerlNET::prop_fetch_static('Fixture', 'Count')"));
		// The static store reached the real .NET property, which C# now reads directly.
		Assert.Equal(DayOfWeek.Friday, Fixture.Day);
		Assert.Contains("Can't locate any property or field called 'Nope' for System.Text.StringBuilder",
			(string) Run("eval { PerlNET::prop_fetch(PerlNET::ctor('System.Text.StringBuilder'), 'Nope') }; \"$@\""));
	}

	[Fact]
	public void PerlIndexesArraysAndIndexers()
	{
		// CreateInstance(Int32, 3) makes an int[3]. array_store converts '5' for it. ArrayList and
		// StringBuilder go through their indexers: index 1 of "ab" is 'b'.
		Assert.Equal("3,5,y,b", Run(@"
			my $a = PerlNET::call_static('System.Array', 'CreateInstance', PerlNET::typeof('System.Int32'), 3);
			PerlNET::array_store($a, 1, '5');
			my $l = PerlNET::ctor('System.Collections.ArrayList');
			PerlNET::call($l, 'Add', 'x');
			PerlNET::array_store($l, 0, 'y');
			join ',', PerlNET::array_fetchsize($a), PerlNET::array_fetch($a, 1), PerlNET::array_fetch($l, 0),
				PerlNET::array_fetch(PerlNET::ctor('System.Text.StringBuilder', 'ab'), 1)"));
	}

	[Fact]
	public void EnumerationListsAnyObject()
	{
		// Touches System.Linq so that its assembly is loaded before the Perl code names
		// System.Linq.Enumerable.
		Enumerable.Empty<int>();
		// Each object enumerates into a list that is joined: int[3] gives "000", the queue gives
		// "q", Range(1, 3) gives "123", and the builder gives its chars "ab".
		Assert.Equal("000,q,123,ab", Run(@"
			my $queue = PerlNET::ctor('System.Collections.Queue');
			PerlNET::call($queue, 'Enqueue', 'q');
			join ',', map { my $e = PerlNET::enumeration($_);
					join '', map { PerlNET::array_fetch($e, $_) } 0 .. PerlNET::array_fetchsize($e) - 1 }
				PerlNET::call_static('System.Array', 'CreateInstance', PerlNET::typeof('System.Int32'), 3), $queue,
				PerlNET::call_static('System.Linq.Enumerable', 'Range', 1, 3),
				PerlNET::ctor('System.Text.StringBuilder', 'ab')"));
	}

	[Fact]
	public void DotNetValuesInPerlContexts()
	{
		// Empty builders, a builder holding "0" and an empty ArrayList are false. A one-item
		// ArrayList and a plain Object are true. Friday numifies to 5, so +1 gives 6, and it
		// stringifies as its name.
		Assert.Equal("0,0,0,1,1,6,Friday,1", Run(@"
			my $full = PerlNET::ctor('System.Collections.ArrayList');
			PerlNET::call($full, 'Add', 1);
			my $friday = PerlNET::enum_value('System.DayOfWeek', 'Friday');
			PerlNET::svdump($friday);
			join ',', (map { $_ ? 1 : 0 } PerlNET::ctor('System.Text.StringBuilder', ''),
				PerlNET::ctor('System.Text.StringBuilder', '0'), PerlNET::ctor('System.Collections.ArrayList'),
				$full, PerlNET::ctor('System.Object')), $friday + 1, $friday, $friday == 5 ? 1 : 0"));
		// A DateTime value type in boolean context dies with this message.
		Assert.Contains("boolify valuetype System.DateTime not implemented",
			(string) Run("eval { PerlNET::prop_fetch_static('System.DateTime', 'Now') ? 1 : 0 }; \"$@\""));
		// Once gch_free has run, the object's referent reads as 0.
		Assert.Equal(0, Run("my $o = PerlNET::ctor('System.Object'); PerlNET::gch_free($o); $$o"));
	}

	[Fact]
	public void PerlGetsTheTargetOfANewobj()
	{
		object target = new StringBuilder("t");
		perl.eval("sub target { PerlNET::extract_target($_[0]) }");
		Assert.Same(target, Target(perl.newobj("Holder", new WeakReference(target), false)));
		// Weak builds its StringBuilder in a separate, non-inlined frame, so no local here keeps
		// it alive, and the collection clears the weak target.
		SV collected = perl.newobj("Holder", Weak(), false);
		GC.Collect();
		GC.WaitForPendingFinalizers();
		Assert.Null(Target(collected));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static WeakReference Weak()
	{
		return new WeakReference(new StringBuilder());
	}

	/// <summary>
	/// Calls the Perl sub target with o as its only argument: pushmark marks where the arguments
	/// start, and pushobj adds o. The e output is not checked.
	/// </summary>
	static object Target(SV o)
	{
		Exception e;
		perl.pushmark();
		perl.pushobj(o);
		SV sv = perl.callobj(false, "target", out e);
		return sv == null ? null : sv.ToObject();
	}

	[Fact]
	public void DotNetExceptionsPassThroughPerl()
	{
		// The FormatException thrown by Parse, called from Perl, reaches C# as the same .NET type.
		Assert.Throws<FormatException>(() => perl.eval("PerlNET::call_static('System.Int32', 'Parse', 'x')"));
	}
}
