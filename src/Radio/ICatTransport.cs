/*
 * The contract for the radio control link. It opens a named port at a baud rate, writes text
 * commands, and runs single or batched queries with an 800 ms default timeout. The same link also
 * streams received audio and outgoing TX audio.
 */
namespace qrvCAT.Radio
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;

    /// <summary>
    /// Receive-audio states. RxSpeakerOn and RxSpeakerOff both mean streaming, and
    /// StartAudioStreamAsync defaults to RxSpeakerOff.
    /// </summary>
    public enum TruSdxAudioMode
    {
        Off,
        RxSpeakerOn,
        RxSpeakerOff
    }

    public interface ICatTransport : IAsyncDisposable
    {
        bool IsOpen { get; }
        string Description { get; }
        Task<IReadOnlyList<string>> GetPortsAsync();
        Task OpenAsync(string portName, int baudRate, CancellationToken cancellationToken = default);
        Task CloseAsync();
        Task WriteAsync(string command, CancellationToken cancellationToken = default);
        Task<string> QueryAsync(string command, int timeoutMs = 800, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<string>> QueryManyAsync(IReadOnlyList<string> commands, int timeoutMs = 800, CancellationToken cancellationToken = default);
        bool IsAudioStreaming { get; }
        event EventHandler AudioStateChanged;
        /// <summary>
        /// Each raised array is one batch of received audio bytes.
        /// </summary>
        event EventHandler<byte[]> AudioBytesReceived;
        TruSdxAudioMode AudioMode { get; }
        Task StartAudioStreamAsync(TruSdxAudioMode mode = TruSdxAudioMode.RxSpeakerOff, CancellationToken cancellationToken = default);
        Task StopAudioStreamAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// TX audio has its own start, write and stop cycle, separate from receive streaming.
        /// </summary>
        bool IsTxAudioStreaming { get; }
        Task StartTxAudioAsync(CancellationToken cancellationToken = default);
        Task WriteTxAudioAsync(ReadOnlyMemory<byte> samples, CancellationToken cancellationToken = default);
        Task StopTxAudioAsync(CancellationToken cancellationToken = default);
    }
}
