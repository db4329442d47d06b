/*
 * Holds compile-time build constants for setup: version strings and hex digests, fixed when the
 * program is built.
 */
using System;

internal static class SetupBuild
{
    internal const string Version = "1.6.12";
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    internal const string WorkerSha256 = "41ae5365b2b52052d548114126fcbfa514307cc98a8566c0e96edd00f6ed69b0";
    internal const string TermsVersion = "2026-12-01.1";
    internal const string TermsSha256 = "c7113304050814020e736914e5c334efe0e89a8b0ed255e2c1f51b44cb22dc94";
}
