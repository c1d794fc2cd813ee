/*
 * Two display choices for the analyzer: frequency spectrum or time waveform.
 */
namespace qrvCAT.Controls;

public enum AnalyzerDisplayMode
{
    Spectrum,
    Time
}
