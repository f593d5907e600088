# Sorts its arguments with a .NET ArrayList, joins them with a StringBuilder, and returns a
# ZenneVik::PDFBriefcase object.
PerlNET::namespace('System.Collections', 'System.Text');

sub main {
	my $list = PerlNET::ctor('ArrayList');
	PerlNET::call($list, 'Add', $_) for @ARGV;
	PerlNET::call($list, 'Sort');

	my $text = PerlNET::ctor('StringBuilder');
	my $sorted = PerlNET::enumeration($list);
	for my $i (0 .. PerlNET::array_fetchsize($sorted) - 1) {
		PerlNET::call($text, 'Append', ($i ? ' ' : '') . PerlNET::array_fetch($sorted, $i));
	}
	print "sorted: $text\n";
	print "length: ", PerlNET::prop_fetch($text, 'Length'), "\n";
	return bless {}, 'ZenneVik::PDFBriefcase';
}
