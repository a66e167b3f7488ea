/*
 * Delegate for a callback that receives a HelpText and returns nothing.
 */
using CommandLine.Text;

namespace CommandLine.Text
{
    public delegate void HandleParsingErrorsDelegate(HelpText current);
}
