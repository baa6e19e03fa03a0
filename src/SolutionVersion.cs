/*
 * Holds the version string that AppVersion re-exports.
 */
using System;

internal static class SolutionVersion { public const string Version = "1.0.0"; }
