/*
 * Declares no members, and ExecutionContext accepts a null controller.
 */
namespace GBU
{
    public interface IPipelineController
    {
    }
}
