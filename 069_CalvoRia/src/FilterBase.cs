/*
 * Abstract MimeKit filter base that only adds three state fields for derived filters to use.
 */
using MimeKit;
using MimeKit.IO.Filters;

abstract class FilterBase : MimeFilterBase
{
	protected internal bool IsFlushed = false;
	protected bool IsComplete;
	protected int PendingLength;

	protected FilterBase ()
	{
	}
}
