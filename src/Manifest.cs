using System;
using System.Collections.Generic;

namespace VesperLauncher;

// One file from manifest.json. Path is relative to the L2 client root.
public sealed record ManifestFile(string Path, long Size, string Sha256, bool Seed = false);

// The whole update manifest. GameHost is the game server address.
public sealed record Manifest(long Version, string? GameHost, IReadOnlyList<ManifestFile> Files, string? FilesBase = null);

// A File that needs to be (re)downloaded, with the reason why.
public sealed record PlanItem(ManifestFile File, string FullPath, string Reason);

/// <summary>
/// A distinct type lets a catch block tell manifest faults apart from I/O or network exceptions.
/// </summary>
public sealed class ManifestException : Exception
{
    public ManifestException(string message) : base(message) { }
}
