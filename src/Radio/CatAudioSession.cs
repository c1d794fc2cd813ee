/*
 * Demultiplexes the reply stream byte by byte. Feed switches between a text state that builds
 * ';'-terminated tokens and an audio state that buffers samples for the callback. QueryAsync
 * registers one expected two-character prefix and a completion source under a lock, writes the
 * command and waits, and Feed completes the wait when a matching token arrives. End fails any
 * waiting query and makes later queries throw.
 */
using System.Text;

namespace qrvCAT.Radio;

/// <summary>
/// Splits the radio-to-host byte stream into CAT command replies and
/// 'US'-prefixed audio bursts; audio is handed to the callback.
/// </summary>
internal sealed class CatAudioSession(Action<byte[]> audioReceived)
{
    private readonly StringBuilder _text = new();
    private readonly List<byte> _audio = new(256);
    private readonly object _querySync = new();

    private bool _inAudio;
    private bool _ended;
    private string? _expectedPrefix;
    private TaskCompletionSource<string>? _reply;

    /// <summary>
    /// Classify one byte of the incoming stream.
    /// </summary>
    public void Feed(byte value)
    {
        if (_inAudio)
        {
            if (value == (byte)';')
            {
                // A ';' ends the audio burst.
                _inAudio = false;
                FlushAudio();
                return;
            }

            _audio.Add(value);
            // Flush on size too, not just at the terminator.
            if (_audio.Count == 256)
            {
                FlushAudio();
            }
            return;
        }

        // 'US' starts an audio burst.
        if (_text.Length == 1 && _text[0] == 'U' && value == (byte)'S')
        {
            _text.Clear();
            _inAudio = true;
            return;
        }

        if (value < 32 || value > 126)
        {
            // A stray binary byte discards the partial text.
            _text.Clear();
            return;
        }

        _text.Append((char)value);

        if (value == (byte)';')
        {
            // A complete token; match it against the pending query under the lock.
            var token = _text.ToString();
            _text.Clear();

            lock (_querySync)
            {
                if (_expectedPrefix is not null && token.StartsWith(_expectedPrefix, StringComparison.Ordinal))
                {
                    _reply?.TrySetResult(token);
                }
                // Anything else is unsolicited or a late reply and is ignored.
            }
        }
        else if (_text.Length > 128)
        {
            _text.Clear();
        }
    }

    public async Task<string> QueryAsync(
        string command,
        Action<string> write,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        // Continuations run asynchronously because Feed completes this source while it holds
        // _querySync. Otherwise the awaiting caller could resume on the feeding thread inside the
        // lock.
        var reply = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_querySync)
        {
            if (_ended)
                throw new IOException("RX audio reader stopped.");
            if (_reply is not null)
                throw new InvalidOperationException("A CAT query is already active.");

            // Matching uses the first two characters, so "FA;" accepts "FA00014074000;". A command
            // shorter than two characters throws here, before anything is written.
            _expectedPrefix = command[..2];
            _reply = reply;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The reply slot is registered before the write, so a reply that arrives immediately
            // is not missed.
            write(command);

            try
            {
                return await reply.Task.WaitAsync(
                    TimeSpan.FromMilliseconds(timeoutMs), cancellationToken);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("No CAT response to " + command);
            }
        }
        finally
        {
            lock (_querySync)
            {
                // Once the slot is cleared, a reply arriving after a timeout or cancellation falls
                // through Feed's prefix check and is ignored.
                _expectedPrefix = null;
                _reply = null;
            }
        }
    }

    public void End()
    {
        lock (_querySync)
        {
            _ended = true;
            _reply?.TrySetException(new IOException("RX audio reader stopped."));
        }
        FlushAudio();
    }

    private void FlushAudio()
    {
        if (_audio.Count == 0)
            return;

        // Copying to an array gives the callback its own bytes while the list is reused.
        var samples = _audio.ToArray();
        _audio.Clear();
        audioReceived(samples);
    }
}
