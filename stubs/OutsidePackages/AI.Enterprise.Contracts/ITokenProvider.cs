/*
 * Small replacement for the outside package AI.Enterprise.Contracts, which cannot be had: the
 * authorization token source that a caller of the notifications client hands in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AI.Enterprise.Contracts
{
    /// <summary>
    ///     Supplies the authorization token of a connection
    /// </summary>
    public interface ITokenProvider
    {
        /// <summary>
        ///     Token to send with the next connect
        /// </summary>
        string CurrentToken { get; }

        /// <summary>
        ///     Called when the provider is disposed
        /// </summary>
        Func<Task> DisposeHandler { get; set; }

        /// <summary>
        ///     Fetch a token, a new one when forced
        /// </summary>
        /// <param name="force">Fetch a new token even when one is held</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task RefreshTokenAsync(bool force, CancellationToken cancellationToken);
    }
}
