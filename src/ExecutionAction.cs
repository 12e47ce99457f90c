/*
 * Declares a delegate type for methods that take no arguments and return nothing.
 */
namespace Zenrolor.Gui.Common
{
    public delegate void ExecutionAction();
}
