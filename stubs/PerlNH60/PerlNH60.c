/* Stand-in for the native host PerlNH60, which can't be had here: it embeds Debian's libperl,
 * exports what Interpreter.cs, SV and AV import, and reaches the IInterpreter callbacks from
 * Perl through PerlNET::_cb (PerlNET.pm, built in as perlnet_pm). Interpreters and SVs are
 * handed out as small int handles. */
#include <EXTERN.h>
#include <perl.h>
#include <XSUB.h>
#include <stdint.h>
#include "PerlNET.h"

#define EXPORT __attribute__((visibility("default")))
#define CTX(h) PerlInterpreter *my_perl = P[h].perl; PERL_SET_CONTEXT(my_perl)

typedef struct { unsigned short vt, r1, r2, r3; union { signed char i1; unsigned char u1;
	short i2; unsigned short u2; int i4; unsigned u4; long long i8; unsigned long long u8;
	float r4; double r8; void *p; } v; void *pad; } VARIANT;
typedef struct { unsigned short reserved; unsigned char scale, sign; unsigned hi32;
	unsigned long long lo64; } DECIMAL;
typedef long (*method_t)(void *, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t,
	intptr_t);

static struct { PerlInterpreter *perl; void ***ii; } P[64];
static SV **H;
static int *F, nH, nF, cap;

/* Takes over one reference of sv. */
static int hnew(SV *sv)
{
	int h = nF ? F[--nF] : ++nH;
	if (nH >= cap) {
		cap = cap ? 2 * cap : 1024;
		H = realloc(H, cap * sizeof *H);
		F = realloc(F, cap * sizeof *F);
	}
	H[h] = sv;
	return h;
}

static void hfree(pTHX_ int h)
{
	SvREFCNT_dec(H[h]);
	H[h] = NULL;
	F[nF++] = h;
}

static long callback(void ***ii, int slot, intptr_t *a)
{
	return ((method_t) (*ii)[3 + slot])(ii, a[0], a[1], a[2], a[3], a[4], a[5], a[6]);
}

static SV *u16sv(pTHX_ const unsigned short *s, int n)
{
	SV *sv = newSVpvs("");
	U8 buf[UTF8_MAXBYTES + 1];
	for (int i = 0; i < n; i++) {
		UV c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		sv_catpvn(sv, (char *) buf, uvchr_to_utf8(buf, c) - buf);
	}
	SvUTF8_on(sv);
	return sv;
}

static SV *bstr2sv(pTHX_ unsigned short *b)
{
	if (!b)
		return newSV(0);
	SV *sv = u16sv(aTHX_ b, ((int *) b)[-1] / 2);
	free((char *) b - 4);
	return sv;
}

static unsigned short *sv2bstr(pTHX_ SV *sv)
{
	STRLEN len;
	const U8 *s = (U8 *) SvPVutf8(sv, len), *end = s + len;
	char *m = malloc(4 + 4 * len + 2);
	unsigned short *b = (unsigned short *) (m + 4), *d = b;
	while (s < end) {
		STRLEN l;
		UV c = utf8_to_uvchr_buf(s, end, &l);
		s += l ? l : 1;
		if (c >= 0x10000) {
			*d++ = 0xD800 + ((c - 0x10000) >> 10);
			c = 0xDC00 + (c & 0x3FF);
		}
		*d++ = c;
	}
	*d = 0;
	*(int *) m = (d - b) * 2;
	return b;
}

/* A .NET object in Perl: a blessed reference to its GCHandle, which it owns. */
static SV *wrap(pTHX_ IV gch)
{
	return sv_bless(newRV_noinc(newSViv(gch)), gv_stashpvs("PerlNET::Object", GV_ADD));
}

static SV *fromvar(pTHX_ VARIANT *v, int rt)
{
	switch (v->vt) {
	case 2: return newSViv(v->v.i2);
	case 3: return rt ? wrap(aTHX_ v->v.i4) : newSViv(v->v.i4);
	case 4: return newSVnv(v->v.r4);
	case 5: return newSVnv(v->v.r8);
	case 8: return bstr2sv(aTHX_ v->v.p);
	case 11: return newSVsv(boolSV(v->v.i2));
	case 16: return newSViv(v->v.i1);
	case 17: return newSVuv(v->v.u1);
	case 18: return rt ? u16sv(aTHX_ &v->v.u2, 1) : newSVuv(v->v.u2);
	case 19: return newSVuv(v->v.u4);
	case 20: return newSViv(v->v.i8);
	case 21: return newSVuv(v->v.u8);
	}
	return newSV(0);
}

/* PerlNET::_cb(SLOT, RET, SPEC, ARGS...): calls callback SLOT of the interpreter's IInterpreter.
 * SPEC has a letter an argument: 'i' an int, 'h' an SV handle of the value for the call. RET is
 * what it returns: 'V' an object (with rt), 'I' an int, 'H' a handle to wrap, 'D' a double, 'S' a
 * string, '' nothing. A non-zero e dies with the wrapped exception. */
XS(XS_cb)
{
	dXSARGS;
	int slot = SvIV(ST(0)), e = 0, rt = 0, n = 0, nh = 0, hs[8], i = 0;
	const char *ret = SvPV_nolen(ST(1)), *spec = SvPV_nolen(ST(2));
	intptr_t a[8] = {0};
	VARIANT v = {0};
	while (P[i].perl != my_perl)
		i++;
	for (int k = 0; spec[k]; k++) {
		SV *arg = k + 3 < items ? ST(k + 3) : &PL_sv_undef;
		a[n++] = spec[k] == 'i' ? SvIV(arg) : (hs[nh++] = hnew(newSVsv(arg)));
	}
	a[n++] = (intptr_t) &e;
	if (*ret == 'V')
		a[n++] = (intptr_t) &rt;
	a[n] = *ret == 'V' ? (intptr_t) &v : (intptr_t) &v.v;
	callback(P[i].ii, slot, a);
	PERL_SET_CONTEXT(my_perl);
	while (nh)
		hfree(aTHX_ hs[--nh]);
	if (e)
		croak_sv(sv_2mortal(wrap(aTHX_ e)));
	switch (*ret) {
	case 'V': ST(0) = fromvar(aTHX_ &v, rt); break;
	case 'I': ST(0) = newSViv(v.v.i4); break;
	case 'H': ST(0) = v.v.i4 ? wrap(aTHX_ v.v.i4) : newSV(0); break;
	case 'D': ST(0) = newSVnv(v.v.r8); break;
	case 'S': ST(0) = bstr2sv(aTHX_ v.v.p); break;
	default: XSRETURN_EMPTY;
	}
	sv_2mortal(ST(0));
	XSRETURN(1);
}

EXTERN_C void boot_DynaLoader(pTHX_ CV *cv);

static void xs_init(pTHX)
{
	newXS("DynaLoader::boot_DynaLoader", boot_DynaLoader, __FILE__);
	newXS("PerlNET::_cb", XS_cb, __FILE__);
}

static void seterr(pTHX_ int *err)
{
	*err = SvROK(ERRSV) || SvTRUE(ERRSV) ? hnew(newSVsv(ERRSV)) : 0;
}

EXPORT int create(void ***ii, const char *license, int debug, const char *filename,
	const char *progname, const char *check, int paperl, int *exitstatus)
{
	static char *args[] = {"", "-e", "0", NULL};
	static int started;
	int h = 1, rt = 0, e = 0, n;
	if (!started++) {
		int argc = 0;
		char **argv = NULL, **env = NULL;
		PERL_SYS_INIT3(&argc, &argv, &env);
	}
	while (P[h].perl)
		h++;
	PerlInterpreter *my_perl = P[h].perl = perl_alloc();
	PERL_SET_CONTEXT(my_perl);
	perl_construct(my_perl);
	PL_exit_flags |= PERL_EXIT_DESTRUCT_END;
	P[h].ii = ii;
	((long (*)(void *)) (*ii)[1])(ii);
	int status = perl_parse(my_perl, xs_init, 3, args, NULL);
	if (!status) {
		if (*exitstatus == 1)
			eval_pv("open STDERR, '>&', \\*STDOUT", TRUE);
		eval_pv(perlnet_pm, TRUE);
		VARIANT v = {0};
		intptr_t a[8] = {h, (intptr_t) &rt, (intptr_t) &v};
		callback(ii, 18, a);
		PERL_SET_CONTEXT(my_perl);
		if (v.vt == 3) {
			AV *argv = get_av("ARGV", GV_ADD);
			intptr_t s[8] = {v.v.i4, (intptr_t) &e, (intptr_t) &n};
			callback(ii, 12, s);
			for (int i = 0; i < n; i++) {
				VARIANT x = {0};
				intptr_t f[8] = {v.v.i4, i, (intptr_t) &e, (intptr_t) &rt, (intptr_t) &x};
				callback(ii, 13, f);
				av_push(argv, fromvar(aTHX_ &x, 0));
			}
			callback(ii, 16, s);
		}
		PERL_SET_CONTEXT(my_perl);
		status = perl_run(my_perl);
	}
	*exitstatus = status;
	return h;
}

EXPORT void destroy(int h)
{
	CTX(h);
	perl_destruct(my_perl);
	perl_free(my_perl);
	((long (*)(void *)) (*P[h].ii)[2])(P[h].ii);
	P[h].perl = NULL;
}

EXPORT void eval(int h, const char *cmd, int *err)
{
	CTX(h);
	SV *sv = sv_2mortal(newSVpv(cmd, 0));
	SvUTF8_on(sv);
	ENTER;
	SAVETMPS;
	eval_sv(sv, G_DISCARD | G_EVAL);
	seterr(aTHX_ err);
	FREETMPS;
	LEAVE;
}

EXPORT int newobj(int h, const char *package, intptr_t weak, int mixed)
{
	CTX(h);
	HV *hv = newHV();
	hv_stores(hv, "PerlNET::weak", wrap(aTHX_ weak));
	return hnew(sv_bless(newRV_noinc((SV *) hv), gv_stashpv(package, GV_ADD)));
}

/* pushmark opens the scope that the call* function after the pushes closes. */
EXPORT void pushmark(int h)
{
	CTX(h);
	dSP;
	ENTER;
	SAVETMPS;
	PUSHMARK(SP);
	PUTBACK;
}

static int run(pTHX_ int method, const char *sub, int flags, int *err)
{
	int n = method ? call_method(sub, flags | G_EVAL) : call_pv(sub, flags | G_EVAL);
	seterr(aTHX_ err);
	return n;
}

static int result(pTHX_ int n)
{
	dSP;
	SV *r = n ? POPs : NULL;
	PUTBACK;
	return r && SvOK(r) ? hnew(newSVsv(r)) : 0;
}

EXPORT void callvoid(int h, int method, const char *sub, int *err)
{
	CTX(h);
	run(aTHX_ method, sub, G_DISCARD, err);
	FREETMPS;
	LEAVE;
}

EXPORT int callobj(int h, int method, const char *sub, int *err)
{
	CTX(h);
	int r = result(aTHX_ run(aTHX_ method, sub, G_SCALAR, err));
	FREETMPS;
	LEAVE;
	return r;
}

EXPORT int callarray(int h, int method, const char *sub, int wantarray, int *err)
{
	CTX(h);
	int n = run(aTHX_ method, sub, wantarray ? G_LIST : G_SCALAR, err), r = 0;
	if (!wantarray)
		r = result(aTHX_ n);
	else {
		dSP;
		SP -= n;
		if (n && !*err) {
			AV *av = newAV();
			for (int i = 1; i <= n; i++)
				av_push(av, newSVsv(SP[i]));
			r = hnew(newRV_noinc((SV *) av));
		}
		PUTBACK;
	}
	FREETMPS;
	LEAVE;
	return r;
}

#define PUSH(name, type, value) EXPORT void name(int h, type v) \
	{ CTX(h); dSP; XPUSHs(sv_2mortal(value)); PUTBACK; }
PUSH(pushstr, unsigned short *, v ? u16sv(aTHX_ v, ((int *) v)[-1] / 2) : newSV(0))
PUSH(pushgch, intptr_t, wrap(aTHX_ v))
PUSH(pushsv, int, SvREFCNT_inc(H[v]))
PUSH(pushBoolean, int, newSVsv(boolSV(v)))
PUSH(pushChar, int, u16sv(aTHX_ (unsigned short[]) {v}, 1))
PUSH(pushDouble, double, newSVnv(v))
PUSH(pushSingle, float, newSVnv(v))
PUSH(pushSByte, signed char, newSViv(v))
PUSH(pushInt16, short, newSViv(v))
PUSH(pushInt32, int, newSViv(v))
PUSH(pushInt64, long long, newSViv(v))
PUSH(pushByte, unsigned char, newSVuv(v))
PUSH(pushUInt16, unsigned short, newSVuv(v))
PUSH(pushUInt32, unsigned, newSVuv(v))
PUSH(pushUInt64, unsigned long long, newSVuv(v))
PUSH(pushDecimal, DECIMAL, newSVnv((v.hi32 * 18446744073709551616.0 + v.lo64)
	/ pow(10, v.scale) * (v.sign & 0x80 ? -1 : 1)))

EXPORT void pushnull(int h)
{
	CTX(h);
	dSP;
	XPUSHs(&PL_sv_undef);
	PUTBACK;
}

EXPORT void decref(int h, int sv)
{
	CTX(h);
	hfree(aTHX_ sv);
}

EXPORT int sv_2bool_(int h, int sv) { CTX(h); return SvTRUE(H[sv]); }
EXPORT int sv_2iv_(int h, int sv) { CTX(h); return SvIV(H[sv]); }
EXPORT double sv_2nv_(int h, int sv) { CTX(h); return SvNV(H[sv]); }
EXPORT long long sv_2i64_(int h, int sv) { CTX(h); return SvIV(H[sv]); }
EXPORT unsigned short *sv_2pv_(int h, int sv)
{
	CTX(h);
	return SvOK(H[sv]) ? sv2bstr(aTHX_ H[sv]) : NULL;
}

/* What SV and AV read: 0 undef, 1 integer, 2 number, 3 string, 4 array reference, 5 other. */
EXPORT int svtype_(int h, int s)
{
	CTX(h);
	SV *sv = H[s];
	SvGETMAGIC(sv);
	if (SvROK(sv))
		return SvTYPE(SvRV(sv)) == SVt_PVAV && !sv_isobject(sv) ? 4 : 5;
	return !SvOK(sv) ? 0 : SvPOK(sv) ? 3 : SvIOK(sv) ? 1 : SvNOK(sv) ? 2 : 5;
}

EXPORT int sv_rv_(int h, int sv)
{
	CTX(h);
	return SvROK(H[sv]) ? hnew(SvREFCNT_inc(SvRV(H[sv]))) : 0;
}

EXPORT int sv_ref_(int h, int sv)
{
	CTX(h);
	return hnew(SvREFCNT_inc(H[sv]));
}

EXPORT unsigned short *sv_package_(int h, int sv)
{
	CTX(h);
	return sv_isobject(H[sv]) ? sv2bstr(aTHX_ sv_2mortal(newSVpv(sv_reftype(SvRV(H[sv]), 1), 0)))
		: NULL;
}

EXPORT int sv_isa_(int h, int sv, const char *package)
{
	CTX(h);
	return sv_derived_from(H[sv], package);
}

EXPORT void sv_dump_(int h, int sv)
{
	CTX(h);
	sv_dump(H[sv]);
}

EXPORT int av_len_(int h, int av)
{
	CTX(h);
	return av_top_index((AV *) H[av]) + 1;
}

EXPORT int av_fetch_(int h, int av, int i)
{
	CTX(h);
	SV **e = av_fetch((AV *) H[av], i, 0);
	return hnew(e ? SvREFCNT_inc(*e) : newSV(0));
}
