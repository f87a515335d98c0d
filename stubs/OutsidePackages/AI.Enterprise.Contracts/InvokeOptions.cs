/*
 * Small replacement for the outside package AI.Enterprise.Contracts, which cannot be had: options
 * passed along with a connect. Nothing reads a member of it.
 */
namespace AI.Enterprise.Contracts
{
    /// <summary>
    ///     Connection invoke options
    /// </summary>
    public class InvokeOptions
    {
    }
}
