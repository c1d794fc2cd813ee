/*
 * Toggles radio transmit audio from two buttons: one streams live microphone input, the other a
 * silent test stream. Both handlers use the transport's streaming flag to choose between stopping
 * and starting, so a second click undoes the first. Starting suspends receive playback, clears the
 * shared transmit queue and counters, opens the transport stream, then starts the pacer. Failures
 * tear down the started parts and show the message, and the finally block resyncs playback
 * suspension either way.
 */
using qrvCAT.Models;
using qrvCAT.Services;

namespace qrvCAT.Views;

public partial class AnalyzerPage : ContentPage
{
    private async void OnTxAudioClicked(object sender, EventArgs e)
    {
        try
        {
            // The mic monitor is stopped whether TX is starting or stopping. Live TX later reuses
            // its active device id.
            if (_micMonitor.IsRunning)
            {
                await _micMonitor.StopAsync();
                MicMonitorButton.Text = "Mic Monitor";
                MicMonitorStatusLabel.Text = "WASAPI monitor off";
            }

            // The transport flag decides the direction, not the button text.
            if (_transport.IsTxAudioStreaming)
            {
                // Capture stops first so no new samples are queued, then the pacer, then the
                // transport stream.
                await _wasapiTxInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz Test";
                TxToggleToneButton.Text = "700/1000 Hz";
                TxAudioStatusLabel.Text = "RX · TX audio stopped";
            }
            else
            {
                // Failed preconditions throw so the catch shows the message in the status label.
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                if (InputPicker.SelectedIndex < 0)
                    throw new InvalidOperationException("Select an audio input.");

                // This page is passed as the owner of the suspension. SyncPlaybackSuspensionAsync
                // in the finally block reconciles it after success or failure.
                await _rxPlayback.SetSuspendedAsync(this, suspended: true);

                // Gain is taken from the slider once, at start.
                _wasapiTxInput.Gain = (float)TxGainSlider.Value;

                // Clearing under _txQueueLock keeps leftover samples from an earlier run out of
                // the new stream.
                lock (_txQueueLock)
                    _txQueue.Clear();

                // Counters are zeroed with Interlocked.Exchange so each run reports fresh figures.
                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                Interlocked.Exchange(ref _txQueueInputSamples, 0);
                Interlocked.Exchange(ref _txInputCallbacks, 0);

                // The stream and pacer start before capture, so they are running when the first
                // input samples arrive.
                await _transport.StartTxAudioAsync();
                StartTxPacer();

                // The device already chosen for the mic monitor is preferred. Otherwise the picker
                // index selects the input.
                if (!string.IsNullOrWhiteSpace(_micMonitor.ActiveInputDeviceId))
                    await _wasapiTxInput.StartByDeviceIdAsync(_micMonitor.ActiveInputDeviceId);
                else
                    await _wasapiTxInput.StartAsync(InputPicker.SelectedIndex);

                TxAudioButton.Text = "Stop TX Audio";
                // Shows the native input format and a fixed U8 rate of 11520 samples per second.
                TxAudioStatusLabel.Text =
                    $"TX LIVE · {_wasapiTxInput.NativeEncoding} {_wasapiTxInput.NativeSampleRate} Hz → U8 · 11520 Samples/s";
            }
        }
        catch (Exception ex)
        {
            // Each cleanup step has its own try, so one failure does not skip the others and the
            // original message survives.
            try { await _wasapiTxInput.StopAsync(); } catch { }
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }

            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = "TX Audio Error: " + ex.Message;
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }

    private async void OnTransmitSilenceClicked(object sender, EventArgs e)
    {
        try
        {
            if (_transport.IsTxAudioStreaming)
            {
                await _audioInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txSilentTest = false;
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz";
                TxToggleToneButton.Text = "700/1000";
                TxSilenceButton.Text = "Silent TX";
                TxAudioStatusLabel.Text = "RX · Silent TX stopped";
            }
            else
            {
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                // Receive playback is suspended before transmitting, as in live TX.
                await _rxPlayback.SetSuspendedAsync(this, suspended: true);

                lock (_txQueueLock)
                    _txQueue.Clear();

                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                // Tone state is reset and silent mode is set before the stream and pacer start.
                _txTonePhase = 0;
                _txToneSamples = 0;
                _txSilentTest = true;
                _txTestTone = false;
                _txToggleTone = false;

                await _transport.StartTxAudioAsync();
                StartTxPacer();
                TxSilenceButton.Text = "Stop Silent";
                TxAudioButton.Text = "Stop TX Audio";
                // 0x80 is the midpoint of unsigned 8-bit samples, which is silence.
                TxAudioStatusLabel.Text = "TX SILENT · U8 0x80";
            }
        }
        catch (Exception ex)
        {
            // The silent flag is cleared first so no silent-test state outlives the failed start.
            _txSilentTest = false;
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }
            TxSilenceButton.Text = "Silent TX";
            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = "Silent TX Error: " + ex.Message;
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }
}
