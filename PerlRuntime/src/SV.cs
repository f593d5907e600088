using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PerlRuntime
{
	public delegate object ToObject(SV sv);

	/// <summary>
	/// A Perl value, held by its native handle. An owned SV gives its reference back on Dispose;
	/// a borrowed one never does.
	/// </summary>
	public class SV: IDisposable
	{
		const string PerlNH = "PerlNH60";

		[DllImport(PerlNH)]
		static extern int svtype_(int perl, int sv);
		[DllImport(PerlNH)]
		static extern int sv_rv_(int perl, int sv);
		[DllImport(PerlNH)]
		static extern int sv_ref_(int perl, int sv);
		[DllImport(PerlNH)]
		[return:MarshalAs(UnmanagedType.BStr)]
		static extern string sv_package_(int perl, int sv);
		[DllImport(PerlNH, CharSet=CharSet.Auto)]
		[return:MarshalAs(UnmanagedType.Bool)]
		static extern bool sv_isa_(int perl, int sv, string package);
		[DllImport(PerlNH)]
		static extern void sv_dump_(int perl, int sv);

		internal Interpreter interp;
		int sv;
		bool owned;

		public SV(Interpreter interp, int sv): this(interp, sv, false)
		{
		}

		public SV(Interpreter interp, int sv, bool owned)
		{
			this.interp = interp;
			this.sv = sv;
			this.owned = owned;
		}

		public int Address {
			get { return sv; }
		}

		public void Dispose()
		{
			if (owned) {
				interp.decref(sv);
				sv = 0;
			}
		}

		public override string ToString()
		{
			return interp.sv_2pv(sv);
		}

		public static explicit operator string(SV sv)
		{
			return sv.ToString();
		}

		/// <summary>
		/// The referent: an AV for an array, else an owned SV; null for a value that is no
		/// reference.
		/// </summary>
		public object RV {
			get {
				int rv = sv_rv_(interp.perl, sv);
				if (rv == 0)
					return null;
				if (svtype_(interp.perl, sv) == 4)
					return new AV(interp, rv);
				return new SV(interp, rv, true);
			}
		}

		public bool IsDerivedFrom(string package)
		{
			return sv_isa_(interp.perl, sv, package);
		}

		public void Dump()
		{
			sv_dump_(interp.perl, sv);
		}

		string Package {
			get { return sv_package_(interp.perl, sv); }
		}

		/// <summary>
		/// The type of a typed null made by PerlNET::null, else null.
		/// </summary>
		public Type GetNullType()
		{
			if (Package != "PerlNET::null")
				return null;
			using (SV t = (SV) RV)
				return (Type) t.ToObject();
		}

		public static ToObject GetToObjectDelegate(Type t)
		{
			if (t == typeof(bool))
				return sv => sv.interp.sv_2bool(sv.sv);
			if (t == typeof(string))
				return sv => sv.ToString();
			if (t == typeof(char))
				return sv => sv.ToString()[0];
			if (t == typeof(double) || t == typeof(float))
				return sv => Convert.ChangeType(sv.interp.sv_2nv(sv.sv), t);
			if (t.IsPrimitive)
				return sv => Convert.ChangeType(sv.interp.sv_2i64(sv.sv), t);
			return sv => sv.ToObject();
		}

		public object ToObject()
		{
			switch (svtype_(interp.perl, sv)) {
			case 0:
				return null;
			case 1:
				long l = interp.sv_2i64(sv);
				if (l >= int.MinValue && l <= int.MaxValue)
					return (int) l;
				return l;
			case 2:
				return interp.sv_2nv(sv);
			case 3:
				return ToString();
			case 4:
				return RV;
			}

			string package = Package;
			if (package == null)
				return this;
			if (package == "PerlNET::null")
				return null;
			if (package == "PerlNET::Object")
				using (SV h = (SV) RV)
					return GCHandle.FromIntPtr((IntPtr) interp.sv_2iv(h.sv)).Target;

			// An object made by newobj gives its .NET object back.
			Exception e;
			interp.pushmark();
			interp.pushobj(this);
			using (SV target = interp.callobj(false, "PerlNET::extract_target", out e))
				if (target != null)
					return target.ToObject();

			// A proxy class of the same name takes the object over.
			string name = package.Replace("::", ".");
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
				Type t = a.GetType(name, false, false);
				ConstructorInfo ctor = t == null ? null : t.GetConstructor(
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
					new Type[] {typeof(object), typeof(__PureProxy)}, null);
				if (ctor != null)
					return ctor.Invoke(new object[] {new SV(interp, sv_ref_(interp.perl, sv), true), null});
			}
			return this;
		}
	}

	/// <summary>
	/// A Perl array; each element is a borrowed SV.
	/// </summary>
	public class AV
	{
		[DllImport("PerlNH60")]
		static extern int av_len_(int perl, int av);
		[DllImport("PerlNH60")]
		static extern int av_fetch_(int perl, int av, int i);

		Interpreter interp;
		int av;

		public AV(Interpreter interp, int av)
		{
			this.interp = interp;
			this.av = av;
		}

		public int Count {
			get { return av_len_(interp.perl, av); }
		}

		public SV this[int i] {
			get { return new SV(interp, av_fetch_(interp.perl, av, i)); }
		}
	}
}
