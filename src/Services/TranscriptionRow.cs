/*
 * Positional record holding one transcription's texts, source language, translation flag, duration
 * in milliseconds and creation time.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Lanvatro.Services;

public record TranscriptionRow(
    long Id,
    string RawText,
    string FormattedText,
    string TranslatedText,
    string SourceLanguage,
    bool WasTranslated,
    long RecordingDurationMs,
    DateTime CreatedAt);
