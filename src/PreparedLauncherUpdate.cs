/*
 * Carries a staged launcher binary's version, path, byte length and SHA-256.
 */
using System;

namespace Launcher;

internal sealed record PreparedLauncherUpdate(
    Version Version,
    string StagedPath,
    long Length,
    string Sha256 );
