/*
 * Lets a wrapper around an activity space expose the wrapped instance.
 */
namespace Pipefish.Core
{
    public interface IActivitySpaceDecorator
    {
        IActivitySpace DecoratedActivitySpace { get; }
    }
}
