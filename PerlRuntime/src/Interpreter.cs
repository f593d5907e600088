/*
 * Wraps a native Perl interpreter reached through P/Invoke into the PerlNH library, and also
 * serves as the reflection bridge that the native side calls back into. The constructor passes
 * itself to create, and the interpreter handle in perl is set only by the argv callback, so that
 * callback must run during create. Calls into Perl follow the order pushmark, then push calls for
 * each argument, then callvoid, callobj or callarray; any returned error SV is turned into a .NET
 * exception by exception(). Callbacks from Perl pass .NET objects as GCHandle addresses held in
 * ints and find types through cached assembly searches. They report failure by storing a handle to
 * the exception in the ref e parameter instead of throwing, and wrap sets rt to 1 when the
 * returned value is a handle or a converted char.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace PerlRuntime
{
	/// <summary>
	/// Provides access to the Perl interpreter in an interp friendly ways, rather than
	/// shuttling SVs around.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class Interpreter: IInterpreter
	{
		#region PInvokes
		#region Kernel32
		/// <summary>
		/// Writes to the Windows debugger output; the alerts below use it where returning null is
		/// preferred to throwing.
		/// </summary>
		[DllImport("kernel32", EntryPoint="OutputDebugString", CharSet=CharSet.Auto)]
		public static extern void debug(string message);
		#endregion
		#region PerlNH
		/// <summary>
		/// Library name shared by every DllImport below, so changing it retargets all native entry
		/// points at once.
		/// </summary>
		const string PerlNH = "PerlNH60";

		/// <summary>
		/// Receives this instance as an interface so native code can call back into it; exitstatus
		/// is in/out, going in as 1 when --err2out was given and coming back as the status the
		/// constructor applies.
		/// </summary>
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		static extern int create(
			[MarshalAs(UnmanagedType.Interface)] IInterpreter interp,
			string license,
			[MarshalAs(UnmanagedType.Bool)] bool debug,
			string filename,
			string progname,
			string check,
			int paperl,
			ref int exitstatus);
		[DllImport(PerlNH)]
		static extern void destroy(int perl);
		/// <summary>
		/// A nonzero err is the address of an SV holding the Perl error, which exception()
		/// converts.
		/// </summary>
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		static extern void eval(int perl, string cmd, out int err);

		/// <summary>
		/// weak is the address of a GCHandle to a WeakReference; extract_target later frees that
		/// handle when the native side hands it back.
		/// </summary>
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		static extern int newobj(int perl, string package, IntPtr weak, [MarshalAs(UnmanagedType.Bool)] bool mixed);

		/// <summary>
		/// The method flag chooses a method call over a plain sub call; arguments must already be
		/// on the stack after pushmark.
		/// </summary>
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		static extern void callvoid(int perl, [MarshalAs(UnmanagedType.Bool)] bool method, string sub, out int err);
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		static extern int callobj(int perl, [MarshalAs(UnmanagedType.Bool)] bool method, string sub, out int err);
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		static extern int callarray(int perl, [MarshalAs(UnmanagedType.Bool)] bool method, string sub, [MarshalAs(UnmanagedType.Bool)] bool wantarray, out int err);


		/// <summary>
		/// Marks where the argument list starts; each push call after it appends one argument.
		/// </summary>
		[DllImport(PerlNH)]
		static extern void pushmark(int perl);
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		static extern void pushstr(int perl, [MarshalAs(UnmanagedType.BStr)] string s);
		/// <summary>
		/// Pushes the address of a GCHandle so Perl can hold an arbitrary .NET object.
		/// </summary>
		[DllImport(PerlNH)]
		static extern void pushgch(int perl, IntPtr i);
		[DllImport(PerlNH)]
		static extern void pushsv(int perl, int sv);
		[DllImport(PerlNH)]
		static extern void pushnull(int perl);
		[DllImport(PerlNH)]
		static extern void pushBoolean(int perl, [MarshalAs(UnmanagedType.Bool)] bool b);
		[DllImport(PerlNH)]
		static extern void pushChar(int perl, int ch);
		[DllImport(PerlNH)]
		static extern void pushDouble(int perl, double d);
		[DllImport(PerlNH)]
		static extern void pushSingle(int perl, float f);
		[DllImport(PerlNH)]
		static extern void pushSByte(int perl, sbyte b);
		[DllImport(PerlNH)]
		static extern void pushInt16(int perl, short i);
		[DllImport(PerlNH)]
		static extern void pushInt32(int perl, int i);
		[DllImport(PerlNH)]
		static extern void pushInt64(int perl, long i);
		[DllImport(PerlNH)]
		static extern void pushByte(int perl, byte b);
		[DllImport(PerlNH)]
		static extern void pushUInt16(int perl, ushort i);
		[DllImport(PerlNH)]
		static extern void pushUInt32(int perl, uint i);
		[DllImport(PerlNH)]
		static extern void pushUInt64(int perl, ulong i);
		[DllImport(PerlNH)]
		static extern void pushDecimal(int perl, decimal d);

		/// <summary>
		/// Drops one reference on the SV at the given address.
		/// </summary>
		[DllImport(PerlNH)]
		static extern void decref(int perl, int sv);
		/// <summary>
		/// The sv_2 functions read an SV as bool, int, double, BSTR string or 64-bit integer.
		/// </summary>
		[DllImport(PerlNH)]
		[return:MarshalAs(UnmanagedType.Bool)]
		static extern bool sv_2bool_(int perl, int sv);

		[DllImport(PerlNH)]
		static extern int sv_2iv_(int perl, int sv);

		[DllImport(PerlNH)]
		static extern double sv_2nv_(int perl, int sv);

		[DllImport(PerlNH)]
		[return:MarshalAs(UnmanagedType.BStr)]
		static extern string sv_2pv_(int perl, int sv);

		[DllImport(PerlNH)]
		static extern long sv_2i64_(int perl, int sv);
		#endregion
		#endregion

		/// <summary>
		/// Native interpreter handle; zero means not yet set by argv or already destroyed in
		/// ProcessExit.
		/// </summary>
		internal int perl = 0;
		public bool IsAlive {
			get { return perl!=0; }
		}

		/// <summary>
		/// Location of the calling assembly, passed to create.
		/// </summary>
		string filename;
		/// <summary>
		/// Only ever null in this class, so create receives null for the license.
		/// </summary>
		string license = null;
		string[] args;

		/// <summary>
		/// Cache from full type name to Type; a stored null records a failed search so the
		/// assemblies are not scanned again for that name.
		/// </summary>
		Hashtable globaltypes = new Hashtable();
		/// <summary>
		/// Per Perl package, a Hashtable from short type name to the Type found through that
		/// package's namespaces.
		/// </summary>
		Hashtable packagetypes = new Hashtable();
		/// <summary>
		/// Per Perl package, the namespace list returned by PerlNET::_namespaces, split on '|'.
		/// </summary>
		Hashtable namespaces = new Hashtable();

		/// <summary>
		/// Create a Perl interpreter
		/// </summary>
		/// <param name="interp">Perl stores a reference to the Interpreter</param>
		/// <param name="args">The arguments passed as argv</param>
		/// <param name="debug">Passed on to the native interpreter</param>
		public Interpreter(ref Interpreter interp, string[] args, bool debug)
		{
			// GetCallingAssembly names the assembly that invoked this constructor, not this
			// runtime library.
			this.filename = Assembly.GetCallingAssembly().Location;

			string progname = Environment.GetCommandLineArgs()[0];

			// Assigned before create, so the caller's variable already holds this instance while
			// native callbacks run inside create.
			interp = this;
			this.args = args;

			int exitstatus = 0;

			// Only the presence of --err2out matters; it makes exitstatus go in as 1.
			if (args != null)
				foreach (string arg in args)
					if (arg == "--err2out")
						exitstatus = 1;

			create(this, license, debug, filename, progname, null, 0, ref exitstatus);

			// The status from create becomes the process exit code, and 254 ends the process at
			// once, before the handle check.
			Environment.ExitCode = exitstatus;
			if (exitstatus == 254)
				Environment.Exit(exitstatus);

			// perl is set only by argv; if create never called it, no usable interpreter exists.
			if (perl == 0)
				throw new ApplicationException("Couldn't create Perl interpreter");

			// Ties destruction of the native interpreter to process exit.
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(ProcessExit);
		}

		void ProcessExit(object sender, EventArgs e)
		{
			// The lock pairs destroy with zeroing perl, so IsAlive reads false afterwards.
			lock (this) {
				destroy(perl);
				perl = 0;
			}
		}

		Exception exception(int err)
		{
			if (err == 0)
				return null;

			object e = newSV(err).ToObject();
			if (e is Exception)
				return (Exception) e;

			string msg = e.ToString();
			string stack = "";

			Match m = Regex.Match(msg, @"^(.*) at ([^\n]+) line (\d+)\.?$",
				RegexOptions.Singleline);
			if (m.Success) {
				msg = m.Groups[1].Value;
				stack = "   at unknown in "+m.Groups[2]+":line "+m.Groups[3];
			}
			return new PerlException(msg, stack);
		}

		/// <summary>
		/// Throwing form; the overload below returns the exception in e instead.
		/// </summary>
		public void eval(string cmd)
		{
			int err;
			eval(perl, cmd, out err);
			if (err != 0)
				throw exception(err);
		}

		public void eval(string cmd, out Exception e)
		{
			int err;
			eval(perl, cmd, out err);
			e = exception(err);
		}

		/// <summary>
		/// The GCHandle allocated for weak is handed to the native side along with the new object.
		/// </summary>
		public SV newobj(string package, WeakReference weak, bool mixed)
		{
			return new SV(this,
				newobj(perl, package, (IntPtr) GCHandle.Alloc(weak), mixed),
				true);
		}

		public void callvoid(bool method, string sub, out Exception e)
		{
			int err;
			callvoid(perl, method, sub, out err);
			e = exception(err);
		}

		/// <summary>
		/// Returns null when Perl raised an error, returned no SV, or returned an object not
		/// derived from type; a wrong-typed result is disposed so its reference is released, and
		/// only a debug message is written.
		/// </summary>
		public SV callsv(bool method, string sub, string type, out Exception e)
		{
			int err;
			int sv = callobj(perl, method, sub, out err);
			e = exception(err);
			if (e != null)
				return null;

			if (sv == 0) {
				debug("***ALERT*** Method "+sub+" didn't return an object"+
					new StackTrace());
				return null;
			}

			SV o = new SV(this, sv, true);
			if (o.IsDerivedFrom(type))
				return o;
			else {
				o.Dispose();
				debug("***ALERT*** Method "+sub+" didn't return an object of type "+type);
				return null;
			}
		}

		/// <summary>
		/// Null when Perl returned no SV or raised an error; otherwise the result is wrapped in an
		/// owned SV.
		/// </summary>
		public SV callobj(bool method, string sub, out Exception e)
		{
			int err;
			int sv = callobj(perl, method, sub, out err);
			e = exception(err);
			return (sv==0 || e!=null ? null : new SV(this, sv, true));
		}

		/// <summary>
		/// Builds a .NET array of type t from a Perl array. A value that is not an AV is cast
		/// directly to Array. Nested array element types recurse, e.g. t = int[][] converts each
		/// element with ToArray(int[], ...). Enum elements go through convert as well, so numeric
		/// or string values become the enum. A negative count gives null.
		/// </summary>
		object ToArray(Type t, object o)
		{
			if (o==null)
				return null;
			if (o is SV)
				o = ((SV) o).ToObject();

			if (!(o is AV))
				return (Array) o;

			AV av = (AV) o;

			int length = av.Count;
			if (length<0)
				return null;

			Type elt = t.GetElementType();
			Array result = Array.CreateInstance(elt, length);
			ToObject tov = elt.IsArray ? null : SV.GetToObjectDelegate(elt);
			bool is_enum = elt.IsSubclassOf(typeof(Enum));

			for (int i=0; i<length; i++) {
				object x;
				SV v = av[i];
				if (elt.IsArray)
					x = ToArray(elt, v.ToObject());
				else {
					x = tov(v);
					if (is_enum)
						x = convert(elt, x);
				}
				result.SetValue(x, i);
			}
			return result;
		}

		/// <summary>
		/// A zero result with wantarray set gives an empty array of t's element type rather than
		/// null; the temporary SV is disposed in finally even if conversion throws.
		/// </summary>
		public object callarray(bool method, string sub, bool wantarray, out Exception e, Type t)
		{
			int err;
			int av = callarray(perl, method, sub, wantarray, out err);
			e = exception(err);
			if (e != null)
				return null;

			if (av == 0) {
				if (wantarray)
					return Array.CreateInstance(t.GetElementType(), 0);
				return null;
			}

			SV sv = new SV(this, av, true);
			try {
				return ToArray(t, sv);
			}
			finally {
				if (sv!=null) sv.Dispose();
			}
		}

		public void pushmark()
		{ pushmark(perl); }
		public void pushstr(string s)
		{ pushstr(perl, s); }
		/// <summary>
		/// Boxed type checks are exact, so each primitive reaches its own native push; char is sent
		/// as its code point, an SV as its own address, and any other object as a fresh GCHandle
		/// address.
		/// </summary>
		public void pushobj(object o)
		{
			if (o == null)
				pushnull(perl);
			else if (o is string)
				pushstr(perl, Convert.ToString(o));
			else if (o is bool)
				pushBoolean(perl, (bool) o);
			else if (o is char)
				pushChar(perl, Convert.ToInt32(o));
			else if (o is sbyte)
				pushSByte(perl, (sbyte) o);
			else if (o is short)
				pushInt16(perl, (short) o);
			else if (o is int)
				pushInt32(perl, (int) o);
			else if (o is long)
				pushInt64(perl, (long) o);
			else if (o is byte)
				pushByte(perl, (byte) o);
			else if (o is ushort)
				pushUInt16(perl, (ushort) o);
			else if (o is uint)
				pushUInt32(perl, (uint) o);
			else if (o is ulong)
				pushUInt64(perl, (ulong) o);
			else if (o is double)
				pushDouble(perl, (double) o);
			else if (o is float)
				pushSingle(perl, (float) o);
			else if (o is decimal)
				pushDecimal(perl, (decimal) o);
			else if (o is SV)
				pushsv(perl, ((SV) o).Address);
			else
				pushgch(perl, (IntPtr) GCHandle.Alloc(o));
		}

		/// <summary>
		/// Zero is rejected with both a debug message and an exception before reaching native code.
		/// </summary>
		public void decref(int sv)
		{
			if (sv == 0) {
				debug("***ERROR*** Freeing already freed SV"+new StackTrace());
				throw new ApplicationException("Freeing already freed SV");
			}
			decref(perl, sv);
		}

		public bool sv_2bool(int sv) { return sv_2bool_(perl, sv); }

		public int sv_2iv(int sv) { return sv_2iv_(perl, sv); }

		public double sv_2nv(int sv) { return sv_2nv_(perl, sv); }

		public string sv_2pv(int sv) { return sv_2pv_(perl, sv); }

		public long sv_2i64(int sv) { return sv_2i64_(perl, sv); }

		/// <summary>
		/// Wraps an SV address without the ownership flag that the call methods pass as true.
		/// </summary>
		public SV newSV(int sv) { return new SV(this, sv); }
		#region Perl -> Interp

		/// <summary>
		/// Coerces o to t: values already of type t return as is; an enum source is first reduced
		/// to its underlying integer; an enum target parses strings by name and treats null as 0;
		/// other IConvertible values go through ChangeType, e.g. convert(typeof(double), 3) gives
		/// 3.0.
		/// </summary>
		static public object convert(Type t, object o)
		{
			if (t.IsInstanceOfType(o))
				return o;

			if (o is Enum)
				o = Convert.ChangeType(o, Enum.GetUnderlyingType(o.GetType()));

			if (t.IsSubclassOf(typeof(Enum)))
				if (o is string)
					return Enum.Parse(t, (string) o);
				else
					return Enum.ToObject(t, (o==null ? 0 : o));
			else if (!t.Equals(o) && o is IConvertible)
				return Convert.ChangeType(o, t);
			else
				return o;
		}

		/// <summary>
		/// Prepares a return value for the native side: null, strings and the listed primitives
		/// pass through with rt untouched; a char becomes its UInt16 code with rt set to 1, e.g.
		/// 'A' gives 65; everything else, including enums, other structs and reference types,
		/// becomes a GCHandle address with rt set to 1.
		/// </summary>
		object wrap(object o, ref int rt)
		{
			if (o == null)
				return null;
			if (o is string)
				return o;
			if (o is ValueType) {
				if (o is sbyte || o is short || o is int || o is long ||
					o is byte || o is ushort || o is uint || o is ulong ||
					o is float || o is double || o is decimal || 
					o is bool)
					return o;
				if (o is char) {
					rt = 1;
					return Convert.ToUInt16((char) o);
				}
			}

			rt = 1;
			return (int) (IntPtr) GCHandle.Alloc(o);
		}

		#region Boolean, Numeric, String Conversions
		/// <summary>
		/// Applies Perl truth rules to a .NET object reached by handle: null is false; numbers are
		/// false when zero; strings and StringBuilders are false when empty or exactly "0";
		/// collections return their Count; other enumerables are true if they yield one item; any
		/// other object is true. A value type not listed throws.
		/// </summary>
		public int boolify(int o_)
		{
			GCHandle h = (GCHandle) (IntPtr) o_;
			object o = h.Target;

			if (o == null)
				return 0;

			if (o is ValueType) {
				if (o is bool)
					return ((bool) o ? 1 : 0);
				if (o is double || o is float)
					return (Convert.ToDouble(o) != 0 ? 1 : 0);
				if (o is byte || o is short || o is ushort || o is int)
					return (Convert.ToInt32(o) != 0 ? 1 : 0);
				if (o is uint)
					return ((uint) o != 0 ? 1 : 0);
				if (o is long)
					return ((long) o != 0 ? 1 : 0);
				if (o is ulong)
					return ((ulong) o != 0 ? 1 : 0);
				if (o is decimal)
					return ((decimal) o != new decimal(0) ? 1 : 0);
				if (o is char)
					return ((char) o != 0 ? 1 : 0);

				throw new ApplicationException("boolify valuetype "+o.GetType()+" not implemented");
			}

			if (o is String) {
				String s = (String) o;
				if (s.Length == 0)
					return 0;
				if (s.Length == 1 && s[0]=='0')
					return 0;
				return 1;
			}

			if (o is StringBuilder) {
				StringBuilder s = (StringBuilder) o;
				if (s.Length == 0)
					return 0;
				if (s.Length == 1 && s[0]=='0')
					return 0;
				return 1;
			}

			if (o is ICollection)
				return ((ICollection) o).Count;

			if (o is IEnumerable)
				return (((IEnumerable) o).GetEnumerator().MoveNext() ? 1 : 0);

			return 1;
		}
		/// <summary>
		/// Same result, but an exception is returned as a handle in e with 0 as the value.
		/// </summary>
		public int boolify(int o_, ref int e)
		{
			try {
				return this.boolify(o_);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return 0;
			}
		}
		/// <summary>
		/// Converts through convert, so a string such as "2.5" yields 2.5; any failure is reported
		/// in e with 0 returned.
		/// </summary>
		public double numify(int o_, ref int e)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				return (double) convert(typeof(double), o);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return 0;
			}
		}

		/// <summary>
		/// Uses the object's own ToString; failures, including a null target, come back through e.
		/// </summary>
		public string stringify(int o_, ref int e)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				return o.ToString();
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}
		#endregion

		/// <summary>
		/// The resolved Type is not a primitive, so wrap returns it as a handle with rt set to 1.
		/// </summary>
		public object @typeof(int package_, int klass_, ref int e, ref int rt)
		{
			try {
				return wrap(GetType(package_, klass_), ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		// 'klass' is a fully qualified type name, i.e. System.IO.FileInfo
		// package names can be used
		Type GetType(int package_, string klass)
		{
			// Lookup order: the global cache, a full-name search of all loaded assemblies, then
			// for names without a dot the package cache and the package's namespaces in order,
			// e.g. namespaces "System.IO|System" with klass "FileInfo" try System.IO.FileInfo
			// first. Throws if every step fails.
			Type t = (Type) globaltypes[klass];

			if (t != null)
				return t;

			// Contains separates a name never searched from one already searched and stored as
			// null.
			if (!globaltypes.Contains(klass)) {
				foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
					t = a.GetType(klass, false, false);
					if (t != null) {
						globaltypes[klass] = t;
						return t;
					}
				}
				globaltypes[klass] = null;
			}

			// The C# type wasn't passed, maybe it's a NameSpace?
			if (klass.IndexOf('.') < 0) {
				string package = (string) newSV(package_);
		
				// Maybe we've found it before?
				Hashtable types = (Hashtable) packagetypes[package];
				if (types != null) {
					t = (Type) types[klass];
					if (t != null)
						return t;
				}

				// Look for a list of namespaces for this package
				string[] nss = (string[]) namespaces[package];
				// The namespace list is stored only when non-empty, so a package with none asks
				// Perl again on each lookup.
				if (nss == null && !namespaces.Contains(package)) {
					// Calls PerlNET::_namespaces as a plain sub with the package SV as its only
					// argument.
					pushmark(perl);
					pushsv(perl, package_);
					Exception e;
					SV sv = this.callobj(false, "PerlNET::_namespaces", out e);
					// The Perl error is rethrown inside try so finally still disposes the returned
					// SV.
					try {
						if (e!=null)
							throw e;
						string str = sv.ToString();
						if (str != null && str.Length > 0)
							namespaces[package] = nss = str.Split('|');
					}
					finally {
						if (sv != null) sv.Dispose();
					}
				}

				if (nss != null) {
					// We found namespaces, try all in order
					foreach (string ns in nss) {
						// The first namespace and assembly that yield the type win, and the hit is
						// cached under this package.
						string name = ns + "." + klass;
						foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
							t = a.GetType(name, false, false);
							if (t != null) {
								if (types == null)
									packagetypes[package] = (types = new Hashtable());

								types[klass] = t;
								return t;
							}
						}
					}
				}
			}

			throw new ApplicationException("Can't locate type "+klass);
		}

		Type GetType(int package_, int klass_)
		{
			return GetType(package_, (string) newSV(klass_));
		}

		/// <summary>
		/// Formats a signature for error messages, e.g. two types give "(System.Int32,
		/// System.String)" and none gives "()".
		/// </summary>
		string param_list(Type [] types)
		{
			string list = "";
			foreach (Type t in types) {
				if (list.Length > 0)
					list += ", ";
				list += t.FullName;
			}
			return "("+list+")";
		}

		/// <summary>
		/// args_ is a reference to a Perl array. An element for which GetNullType returns a type is
		/// passed as null but keeps that type for overload matching; other elements are converted,
		/// and their runtime type is used, or object when the value is null.
		/// </summary>
		object [] objects_from_av(int args_, out Type [] types)
		{
			AV av = (AV) newSV(args_).RV;

			object [] args = new object[av.Count];
			types = new Type[av.Count];

			for (int i=0; i<args.Length; i++) {
				SV arg = av[i];

				types[i] = arg.GetNullType();
				if (types[i] == null) {
					args[i] = arg.ToObject();
					types[i] = (args[i]==null ? typeof(object) : args[i].GetType());
				}
				else
					args[i] = null;
			}

			return args;
		}

		/// <summary>
		/// GetConstructor needs an exact match of argument types, so no widening is tried. A
		/// delegate type without a matching constructor is built from args[0] as target and args[1]
		/// as method name. An exception thrown by the constructor itself is unwrapped from
		/// TargetInvocationException before being reported.
		/// </summary>
		public object ctor(int package_, int klass_, int args_, ref int e, ref int rt)
		{
			try {
				string t_ = (string) newSV(klass_);
				Type t = this.GetType(package_, t_);

				Type [] types;
				object [] args = objects_from_av(args_, out types);

				ConstructorInfo ctor = t.GetConstructor(types);
				if (ctor != null) {
					try {
						return wrap(ctor.Invoke(args), ref rt);
					}
					catch (TargetInvocationException exception) {
						e = (int) (IntPtr) GCHandle.Alloc(exception.InnerException);
						return null;
					}
				}

				if (t.IsSubclassOf(typeof(Delegate))) {
					return wrap(Delegate.CreateDelegate(t, args[0], (string) args[1]), ref rt);
				}

				string msg = t_+param_list(types);
				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("No constructor for "+msg+" found"));
				return null;
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// A null o selects static members, otherwise instance members, public or not. Methods are
		/// matched by exact argument types; only with no arguments does it fall back to a property
		/// and then a field of that name, and failure reports the full signature in e.
		/// </summary>
		object call(object o, Type t, int method_, int args_, ref int e, ref int rt)
		{
			try {
				string method = (string) newSV(method_);

				Type [] types;
				object [] args = objects_from_av(args_, out types);

				BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
					(o==null ? BindingFlags.Static : BindingFlags.Instance);

				MethodInfo m = t.GetMethod(method, flags, null, types, null);
				if (m != null) {
					try {
						return wrap(m.Invoke(o, args), ref rt);
					}
					catch (TargetInvocationException exception) {
						e = (int) (IntPtr) GCHandle.Alloc(exception.InnerException);
						return null;
					}
				}

				if (args == null || args.Length == 0) {
					PropertyInfo p = t.GetProperty(method, flags);
					if (p != null)
						return wrap(p.GetValue(o, null), ref rt);

					FieldInfo f = t.GetField(method, flags);
					if (f != null)
						return wrap(f.GetValue(o), ref rt);
				}

				method += param_list(types);
				string methtype = (o==null ? "static " : "");
				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("Can't locate public "+methtype+"method "+method+" for "+ t.FullName));
				return null;
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// Resolves the type from the package and class names, then dispatches a static call.
		/// </summary>
		public object call_static(int package_, int klass_, int method_, int args_, ref int e, ref int rt)
		{
			try {
				Type t = this.GetType(package_, klass_);
				return call(null, t, method_, args_, ref e, ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// Enum.Parse matches the member name with case sensitivity and returns the enum value as a
		/// handle.
		/// </summary>
		public object enum_value(int package_, int klass_, int name_, ref int e, ref int rt)
		{
			try {
				Type t = this.GetType(package_, klass_);
				string name = (string) newSV(name_);
				return wrap(Enum.Parse(t, name), ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// The target's runtime type, not a declared type, decides which method is found.
		/// </summary>
		public object call(int package_, int o_, int method_, int args_, ref int e, ref int rt)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				return call(o, o.GetType(), method_, args_, ref e, ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// A property is tried before a field of the same name, public or not, static when o is
		/// null.
		/// </summary>
		object prop_fetch(object o, Type t, string prop_name, ref int e, ref int rt)
		{
			try {
				BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
					(o==null ? BindingFlags.Static : BindingFlags.Instance);

				PropertyInfo p = t.GetProperty(prop_name, flags);
				if (p != null)
					return wrap(p.GetValue(o, null), ref rt);

				FieldInfo f = t.GetField(prop_name, flags);
				if (f != null)
					return wrap(f.GetValue(o), ref rt);

				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '"+prop_name+"' for "+ t.FullName));
				return null;
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// Looks up the member on the runtime type of the object behind the handle.
		/// </summary>
		public object prop_fetch(int o_, int prop_name_, ref int e, ref int rt)
		{
			try {
				string prop_name = (string) newSV(prop_name_);
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				return prop_fetch(o, o.GetType(), prop_name, ref e, ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		public object prop_fetch_static(int package_, int klass_, int prop_name_, ref int e, ref int rt)
		{
			try {
				Type t = this.GetType(package_, klass_);
				return prop_fetch(null, t, (string) newSV(prop_name_), ref e, ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// The Perl value is first converted by the delegate for the member's type, then passed
		/// through convert so that enums and mismatched numeric types are coerced before SetValue.
		/// </summary>
		void prop_store(object o, Type t, string prop_name, int value_, ref int e)
		{
			try {
				SV value = newSV(value_);

				BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
					(o==null ? BindingFlags.Static : BindingFlags.Instance);

				PropertyInfo p = t.GetProperty(prop_name, flags);
				if (p != null) {
					ToObject tov = SV.GetToObjectDelegate(p.PropertyType);
					p.SetValue(o, convert(p.PropertyType, tov(value)), null);
					return;
				}

				FieldInfo f = t.GetField(prop_name, flags);
				if (f != null) {
					ToObject tov = SV.GetToObjectDelegate(f.FieldType);
					f.SetValue(o, convert(f.FieldType, tov(value)));
					return;
				}

				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '"+prop_name+"' for "+ t.FullName));
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
			}
		}

		public void prop_store(int o_, int prop_name_, int value_, ref int e)
		{
			try {
				string prop_name = (string) newSV(prop_name_);
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				prop_store(o, o.GetType(), prop_name, value_, ref e);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
			}
		}

		public void prop_store_static(int package_, int klass_, int prop_name_, int value_, ref int e)
		{
			try {
				Type t = this.GetType(package_, klass_);
				string prop_name = (string) newSV(prop_name_);
				prop_store(null, t, prop_name, value_, ref e);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
			}
		}

		/// <summary>
		/// Picks the first default member that is a property with exactly one index parameter, as
		/// with a list's Item[int].
		/// </summary>
		PropertyInfo GetIndexer(object o)
		{
			MemberInfo [] ms = o.GetType().GetDefaultMembers();
			foreach (MemberInfo m in ms) {
				if (!(m is PropertyInfo))
					continue;

				ParameterInfo [] pc = ((PropertyInfo) m).GetIndexParameters();
				if (pc.Length == 1)
					return (PropertyInfo) m;
			}

			throw new ApplicationException("Can't locate indexer for "+o.GetType().FullName);
		}

		/// <summary>
		/// Non-collections fall back to a Length member; the cast needs it to be a boxed int, and
		/// the rt set by prop_fetch is discarded.
		/// </summary>
		public int array_fetchsize(int o_, ref int e)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				if (o is ICollection)
					return ((ICollection) o).Count;

				int rt = 0;
				return (int) prop_fetch(o, o.GetType(), "Length", ref e, ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return 0;
			}
		}

		/// <summary>
		/// Arrays are read directly; other objects go through their one-parameter indexer with i as
		/// the index.
		/// </summary>
		public object array_fetch(int o_, int i, ref int e, ref int rt)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				if (o is Array)
					return wrap(((Array) o).GetValue(i), ref rt);

				PropertyInfo p = GetIndexer(o);
				return wrap(p.GetValue(o, new object[]{i}), ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}

		/// <summary>
		/// Array elements get only the delegate conversion, while indexer values also pass through
		/// convert.
		/// </summary>
		public void array_store(int o_, int i, int v_, ref int e)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;
				SV v = newSV(v_);
				if (o is Array) {
					Array ar = (Array) o;
					ToObject tov = SV.GetToObjectDelegate(ar.GetType().GetElementType());
					ar.SetValue(tov(v), i);
					return;
				}

				PropertyInfo p = GetIndexer(o);
				ToObject tov2 = SV.GetToObjectDelegate(p.PropertyType);
				p.SetValue(o, convert(p.PropertyType, tov2(v)), new object[]{i});
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
			}
		}

		#region Enumeration
		/// <summary>
		/// Gives Perl a list to iterate: arrays and ArrayLists pass as they are, collections and
		/// enumerables are copied into a new ArrayList, and any other object becomes a one-element
		/// array.
		/// </summary>
		public object enumeration(int o_, ref int e, ref int rt)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				object o = h.Target;

				// don't muck with Array or ArrayList
				if (o is Array || o is ArrayList)
					return wrap(o, ref rt);

				// convert any collection to an ArrayList
				if (o is ICollection)
					return wrap(new ArrayList((ICollection) o), ref rt);

				// convert any foreachable to an ArrayList
				if (o is IEnumerable) {
					ArrayList a = new ArrayList();
					IEnumerator enm = ((IEnumerable) o).GetEnumerator();
					while (enm.MoveNext())
						a.Add(enm.Current);
					return wrap(a, ref rt);
				}

				// convert anything else to a single element array
				return wrap(new object[]{o}, ref rt);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
				return null;
			}
		}
		#endregion
		#endregion

		#region Interp -> Perl
		/// <summary>
		/// Releases the handle once the native side no longer refers to the object.
		/// </summary>
		public void gch_free(int o_, ref int e)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				h.Free();
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
			}
		}

		/// <summary>
		/// Consumes the handle to a WeakReference, such as the one made in newobj, freeing it even
		/// when the target is gone; returns a new handle to the target if it is alive, otherwise 0.
		/// </summary>
		public int extract_target(int o_, ref int e)
		{
			try {
				GCHandle h = (GCHandle) (IntPtr) o_;
				WeakReference r = (WeakReference) h.Target;
				h.Free();

				// Extract the target
				if (r.IsAlive)
					return (int) (IntPtr) GCHandle.Alloc(r.Target);
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
			}
			return 0;
		}
		#endregion

		/// <summary>
		/// The first call stores the native interpreter handle, which the constructor checks after
		/// create; args is then returned, as a handle when not null.
		/// </summary>
		public object argv(int perl, ref int rt)
		{
			if (this.perl == 0)
				this.perl = perl;

			return wrap(args, ref rt);
		}

		/// <summary>
		/// Dumps the SV at the given address, with any failure reported through e.
		/// </summary>
		public void svdump(int ptr, ref int e)
		{
			try {
				this.newSV(ptr).Dump();
			}
			catch (Exception exception) {
				e = (int) (IntPtr) GCHandle.Alloc(exception);
			}
		}
	}
}
