/*
 * Declares a delegate type that takes no arguments and returns nothing.
 */
namespace Belrotor.PcPos.Core
{
    public delegate void Action();
}
