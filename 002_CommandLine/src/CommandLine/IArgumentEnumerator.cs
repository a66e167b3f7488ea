/*
 * Declares a disposable cursor over argument strings that can step forward and backward.
 */
namespace CommandLine
{
	internal interface IArgumentEnumerator : System.IDisposable
	{
		string GetRemainingFromNext();
		string Next
		{
			get;
		}
		bool IsLast
		{
			get;
		}
		bool MoveNext();
		bool MovePrevious();
		string Current
		{
			get;
		}
	}
}
