/*
 * Starts a TCP connect and waits a bounded time for it, turning a timeout or a failure into false
 * instead of an exception.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CwDecoder.Core;

/// <summary>
/// Helper for connecting to a TCP endpoint with a timeout.
///
/// <para>The connect is started through
/// <see cref="TcpClient.ConnectAsync(string,int)"/>. The method then waits on
/// the returned task with <see cref="Task.Wait(int)"/>. If the task doesn't
/// complete in time, or the connect fails, it returns <c>false</c>.</para>
/// </summary>
public static class TcpConnect
{
    /// <summary>
    /// Try to open a TCP connection to <paramref name="host"/>:<paramref name="port"/>,
    /// returning <c>true</c> if the connect completed within
    /// <paramref name="timeoutMs"/> milliseconds. The caller owns the
    /// <see cref="TcpClient"/> either way — the socket is left in whatever
    /// state the task left it.
    /// </summary>
    public static bool Try(TcpClient tcp, string host, int port, int timeoutMs)
    {
        var task = tcp.ConnectAsync(host, port);
        // Runs only when the connect faults; reading Exception marks that fault observed, so a
        // late failure isn't reported as an unobserved task exception.
        _ = task.ContinueWith(
            x => x.Exception,
            System.Threading.CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        try
        {
            // Returns false on timeout without cancelling the connect, which may still finish or
            // fail later on tcp.
            return task.Wait(timeoutMs);
        }
        catch (AggregateException)
        {
            // Reached when the connect faulted or was cancelled before the timeout.
            return false;
        }
    }
}
