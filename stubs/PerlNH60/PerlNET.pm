# Part of the PerlNH60 stand-in: the Perl side of the IInterpreter callbacks, evaluated by
# create. PerlNET::_cb(SLOT, RET, SPEC, ARGS...) is the C function that calls them.
package PerlNET;
use strict;
$| = 1;
my %namespaces;

sub namespace { push @{$namespaces{caller()}}, @_ }
sub _namespaces { join '|', @{$namespaces{$_[0]} || []} }

sub boolify { _cb(0, 'I', 'i', ${$_[0]}) }
sub numify { _cb(1, 'D', 'i', ${$_[0]}) }
sub stringify { _cb(2, 'S', 'i', ${$_[0]}) }
sub typeof { _cb(3, 'V', 'hh', scalar caller, $_[0]) }
sub ctor { my $t = shift; _cb(4, 'V', 'hhh', scalar caller, $t, \@_) }
sub call_static { my ($t, $m) = splice @_, 0, 2; _cb(5, 'V', 'hhhh', scalar caller, $t, $m, \@_) }
sub enum_value { _cb(6, 'V', 'hhh', scalar caller, @_) }
sub call { my ($o, $m) = splice @_, 0, 2; _cb(7, 'V', 'hihh', scalar caller, $$o, $m, \@_) }
sub prop_fetch { _cb(8, 'V', 'ih', ${$_[0]}, $_[1]) }
sub prop_fetch_static { _cb(9, 'V', 'hhh', scalar caller, @_) }
sub prop_store { _cb(10, '', 'ihh', ${$_[0]}, @_[1, 2]) }
sub prop_store_static { _cb(11, '', 'hhhh', scalar caller, @_) }
sub array_fetchsize { _cb(12, 'I', 'i', ${$_[0]}) }
sub array_fetch { _cb(13, 'V', 'ii', ${$_[0]}, $_[1]) }
sub array_store { _cb(14, '', 'iih', ${$_[0]}, @_[1, 2]) }
sub enumeration { _cb(15, 'V', 'i', ${$_[0]}) }
sub svdump { _cb(19, '', 'h', $_[0]) }

# Frees the handle once; the object holds 0 afterwards.
sub gch_free { my $h = ${$_[0]}; ${$_[0]} = 0; _cb(16, '', 'i', $h) if $h }

# The first call trades the weak handle that newobj kept for a strong one, kept for later calls.
sub extract_target {
	my $o = shift;
	return undef unless UNIVERSAL::isa($o, 'HASH');
	return $o->{'PerlNET::target'} if exists $o->{'PerlNET::target'};
	my $weak = delete $o->{'PerlNET::weak'};
	return undef unless ref $weak;
	my $h = $$weak;
	$$weak = 0;
	$o->{'PerlNET::target'} = _cb(17, 'H', 'i', $h);
}

# A typed null: a reference to its .NET type, which SV.GetNullType reads.
sub null { bless \ _cb(3, 'V', 'hh', scalar caller, $_[0]), 'PerlNET::null' }

package PerlNET::Object;
use overload bool => \&PerlNET::boolify, '""' => \&PerlNET::stringify,
	'0+' => \&PerlNET::numify, fallback => 1;
sub DESTROY { PerlNET::gch_free($_[0]) }

1;
