/*
 * Holds the text, voice, speaking rate and volume for a speech request, and an exception carrying
 * a speech backend message.
 */
using System;
using System.Runtime.Versioning;

namespace Telsaren.StdLib.Desktop;

internal sealed record SpeechRequest(
    string Text,
    string Voice,
    double SpeakingRate,
    double Volume);

internal sealed class SpeechBackendException : Exception
{
    public SpeechBackendException(string message) : base(message) { }
}
