/*
 * Bit flags, stored as a ushort, that combine success, failure and a move-to-next-element marker.
 */
using System;

namespace CommandLine
{
	[Flags]
	internal enum ParserState : ushort
	{
		Success = 0x1,
		Failure = 0x2,
		MoveOnNextElement = 0x4
	}
}
