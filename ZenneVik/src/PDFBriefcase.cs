/*
 * Wraps an SV from one shared embedded Perl interpreter in a disposable .NET object. The static
 * constructor gives the Perl package a default constructor, and Dispose, called directly or from
 * the finalizer, releases the SV and its GC handle.
 */
using System;
using PerlRuntime;

internal class __perl {
  public static Interpreter Interp;
  static __perl() { Interp=new Interpreter(ref Interp, null, false); }
}

namespace ZenneVik {


public sealed class PDFBriefcase: IDisposable {
  internal SV __self;
  internal System.Runtime.InteropServices.GCHandle __selfHandle;

  internal PDFBriefcase(object self, __PureProxy ignored) {
    __self = (SV)self;
    // Keeps the SV reachable for the .NET garbage collector until Dispose frees this handle.
    __selfHandle = System.Runtime.InteropServices.GCHandle.Alloc(__self);
  }

  static PDFBriefcase() {
    // The unless guard keeps any existing Perl new sub instead of replacing it.
    __perl.Interp.eval("*ZenneVik::PDFBriefcase::new = sub {bless {} => 'ZenneVik::PDFBriefcase'} unless defined &ZenneVik::PDFBriefcase::new");
  }

#region IDisposable implementation

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  ~PDFBriefcase() {
    Dispose(false);
  }

  public void Dispose(bool disposing) {
    try {
      // Locking the shared interpreter serializes disposal from the finalizer thread and from
      // callers.
      lock(__perl.Interp){
        // Skipped once the interpreter is gone or the object is already released; nulling __self
        // makes repeat calls do nothing.
        if (__perl.Interp.IsAlive && __self!=null) {
          __self.Dispose();
          __selfHandle.Free();
          __self = null;
        }
      }
    } catch {}
  }

#endregion

}
}
