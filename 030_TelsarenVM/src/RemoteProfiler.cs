/*
 * Connects a debug transport client and then sends output, completion and termination events over
 * its stream. A background thread reads incoming messages at the same time. A stop command, end of
 * stream, lost connection or read failure on that thread each becomes a call to the stop callback.
 * Writes are serialised under a lock, and a failed write also requests a stop. Dispose marks the
 * object disposed before disposing the transport, so the reader's exit after disposal requests no
 * stop and later sends are dropped.
 */
using System;
using System.IO;
using System.Threading;

namespace Telsaren.VM
{
    public sealed class RemoteProfiler : IDisposable
    {
        private readonly Action _requestStop;
        private readonly Telsaren.DebugProtocol.IDebugTransport _transport;
        private readonly Stream _stream;
        private readonly object _writeLock = new();
        private readonly Thread _readerThread;
        private volatile bool _disposed;

        public RemoteProfiler(VM vm, Telsaren.DebugProtocol.IDebugTransportClient transport, int timeoutMs = 5000)
            : this(vm.RequestStop, transport, timeoutMs)
        {
        }

        public RemoteProfiler(Action requestStop,
            Telsaren.DebugProtocol.IDebugTransportClient transport, int timeoutMs = 5000)
        {
            // Connect runs before any field is set, so if it throws, no reader thread is ever
            // started.
            transport.Connect(timeoutMs);
            _requestStop = requestStop;
            _transport = transport;
            // The stream is read once and shared by the reader thread and every Send call.
            _stream = _transport.Stream;

            _readerThread = new Thread(ReadLoop)
            {
                Name = "ProfileTransportReader",
                IsBackground = true
            };
            _readerThread.Start();
        }

        public void OnOutput(string text) =>
            Send(new Telsaren.DebugProtocol.OutputEvent { Text = text, IsError = false });

        public void OnErrorOutput(string text) =>
            Send(new Telsaren.DebugProtocol.OutputEvent { Text = text, IsError = true });

        public void NotifyCompleted(string reportJson) =>
            Send(new Telsaren.DebugProtocol.ProfileCompletedEvent { ReportJson = reportJson });

        public void NotifyTerminated(int exitCode, string? error = null) =>
            Send(new Telsaren.DebugProtocol.TerminatedEvent { ExitCode = exitCode, Error = error });

        private void ReadLoop()
        {
            try
            {
                // Both conditions are checked only between messages; a read that is already
                // blocked returns or throws on its own.
                while (!_disposed && _transport.IsConnected)
                {
                    var msg = Telsaren.DebugProtocol.DebugProtocolSerializer.ReadMessage(_stream);
                    // A null message is treated as end of stream and ends the loop.
                    if (msg == null) break;
                    if (msg is Telsaren.DebugProtocol.StopCommand) _requestStop();
                }
            }
            catch
            {
                // The debug channel is a host service; a stopped client must not crash the VM.
            }
            finally
            {
                // Any exit while not disposed requests a stop, whether caused by a stop command,
                // end of stream, a lost connection or an exception.
                if (!_disposed) _requestStop();
            }
        }

        private void Send(Telsaren.DebugProtocol.DebugMessage message)
        {
            // Once disposed, messages are dropped silently instead of being written.
            if (_disposed) return;
            lock (_writeLock)
            {
                // A failed write asks the VM to stop rather than passing the exception to the
                // caller.
                try { Telsaren.DebugProtocol.DebugProtocolSerializer.WriteMessage(_stream, message); }
                catch { _requestStop(); }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before the transport is disposed, so the reader's finally block sees
            // it and skips the stop request.
            _disposed = true;
            try { _transport.Dispose(); } catch { }
        }
    }
}
