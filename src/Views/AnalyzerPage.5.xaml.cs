/*
 * Two click handlers start and stop the transmit test signals, keyed off whether the transport is
 * already streaming TX audio. If it is, the handler shuts the chain down and restores the idle
 * button labels. If not, it requires a connected radio, suspends RX playback, clears the TX queue,
 * zeroes the counters and tone state, and sets the mode flags before starting the transport and
 * the pacer. Failures reset the flags and try to stop the pacer and transport. Every click ends by
 * re-syncing the playback suspension.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using System.Threading.Channels;
using qrvCAT.Core.Telemetry;
using qrvCAT.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using AudioEngineKind = global::qrvCAT.Services.AudioEngine;
namespace qrvCAT.Views;

public partial class AnalyzerPage : ContentPage
{
    /// <summary>
    /// Starts the 700/1000 Hz toggle test, or stops any TX stream that is running. As an async void
    /// handler, it catches its own exceptions so none escape to the UI thread.
    /// </summary>
    private async void OnToggleTxAudioClicked(object? sender, EventArgs e)
    {
        try
        {
            // This branch does not check which test is active, so either test button stops
            // whatever TX stream is running. Shutdown runs from the source inward: audio input,
            // then the pacer, then the transport.
            if (_transport.IsTxAudioStreaming)
            {
                await _audioInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz Test";
                TxToggleToneButton.Text = "700/1000 Hz";
                TxAudioStatusLabel.Text = "RX · Toggle-test stopped";
            }
            else
            {
                // Thrown here so the catch below reports it on the status label.
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                await _rxPlayback.SetSuspendedAsync(this, true);

                lock (_txQueueLock)
                    _txQueue.Clear();

                // The counters are reset with Interlocked to match the atomic access used on them
                // elsewhere, so a new run never reports totals from a previous one.
                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                _txTonePhase = 0.0;
                _txToneSamples = 0;
                _txSilentTest = false;
                // Setting both flags to true selects the alternating tone rather than the steady
                // 700 Hz tone.
                _txTestTone = true;
                _txToggleTone = true;

                await _transport.StartTxAudioAsync();
                StartTxPacer();
                TxToggleToneButton.Text = "Stop Toggle";
                TxToneButton.Text = "700 Hz Test";
                TxAudioButton.Text = "Stop TX Audio";
                TxAudioStatusLabel.Text = "TX TEST · 700/1000 Hz · 500 ms";
            }
        }
        catch (Exception ex)
        {
            // Each cleanup call has its own empty catch, so a second failure cannot hide the
            // original error message shown below.
            _txTestTone = false;
            _txToggleTone = false;
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }
            TxToggleToneButton.Text = "700/1000 Hz";
            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = $"Toggle-Test Error: {ex.Message}";
        }
        finally
        {
            // This runs after a start, a stop or a failure. It re-syncs the suspension requested
            // above even when starting the stream threw.
            await SyncPlaybackSuspensionAsync();
        }
    }

    /// <summary>
    /// This is the steady 700 Hz counterpart of the toggle handler, with the same stop path,
    /// startup order and error handling.
    /// </summary>
    private async void OnToneTxClicked(object? sender, EventArgs e)
    {
        try
        {
            if (_transport.IsTxAudioStreaming)
            {
                await _audioInput.StopAsync();
                await StopTxPacerAsync();
                await _transport.StopTxAudioAsync();
                _txTestTone = false;
                _txToggleTone = false;
                TxAudioButton.Text = "Start TX Audio";
                TxToneButton.Text = "700 Hz Test";
                TxToggleToneButton.Text = "700/1000 Hz";
                TxAudioStatusLabel.Text = "RX · test tone stopped";
            }
            else
            {
                if (!_radio.IsConnected)
                    throw new InvalidOperationException("Connect CAT first.");

                await _rxPlayback.SetSuspendedAsync(this, true);
                _txSilentTest = false;
                _txTestTone = false;
                _txToggleTone = false;
                _txTonePhase = 0.0;
                _txToneSamples = 0;

                lock (_txQueueLock)
                    _txQueue.Clear();

                Interlocked.Exchange(ref _txSamplesSent, 0);
                Interlocked.Exchange(ref _txUnderruns, 0);
                Interlocked.Exchange(ref _txDropped, 0);
                Interlocked.Exchange(ref _txPeak, 0);
                _txTonePhase = 0.0;
                _txToneSamples = 0;
                _txSilentTest = false;
                _txToggleTone = false;
                // Only the test-tone flag is set, which selects the steady tone; the toggle flag
                // stays false.
                _txTestTone = true;

                await _transport.StartTxAudioAsync();
                StartTxPacer();
                TxToneButton.Text = "Stop Test Tone";
                TxAudioButton.Text = "Stop TX Audio";
                TxAudioStatusLabel.Text = "TX TEST · 700 Hz · U8";
            }
        }
        catch (Exception ex)
        {
            // Only the test-tone flag and its labels are reset here. The toggle flag was already
            // cleared before the start was attempted.
            _txTestTone = false;
            try { await StopTxPacerAsync(); } catch { }
            try { await _transport.StopTxAudioAsync(); } catch { }
            TxToneButton.Text = "700 Hz Test";
            TxAudioButton.Text = "Start TX Audio";
            TxAudioStatusLabel.Text = $"Test tone error: {ex.Message}";
        }
        finally
        {
            await SyncPlaybackSuspensionAsync();
        }
    }
}
