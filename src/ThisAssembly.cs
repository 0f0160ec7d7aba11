using System;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using static System.Globalization.CultureInfo;

/// <summary>
/// A set of constants describing the current assembly.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
	/// <summary>
	/// The version string for your assembly, such as "1.2.241.53565".
	/// </summary>
	internal const string AssemblyFileVersion = "2.16.1.1";

	/// <summary>
	/// The assembly informational version (e.g. semantic version).
	/// </summary>
	internal const string AssemblyInformationalVersion = "2.16.1.1+53f9e92aa0";
	/// <summary>
	/// The assembly simple name (e.g. myassembly).
	/// </summary>
	internal const string AssemblyName = "TALDAREN.Data.Stressing";
	/// <summary>
	/// The assembly title defined in the assembly manifest.
	/// </summary>
	internal const string AssemblyTitle = "TALDAREN.Data.Stressing";
	/// <summary>
	/// The assembly version string, such as "1.2.241.53565".
	/// </summary>
	internal const string AssemblyVersion = "2.16.0.0";
	/// <summary>
	/// The assembly configuration (e.g. Debug, Release).
	/// </summary>
	internal const string AssemblyConfiguration = "Release";
	/// <summary>
	/// The root namespace of this project as defined in
	/// the project's default namespace, or the project
	/// name if unavailable.
	/// </summary>
	internal const string RootNamespace = "TALDAREN.Data.Stressing";
	/// <summary>
	/// The git commit ID for the current revision of the project's source code.
	/// </summary>
	internal const string GitCommitId = "53f9e92aa0d7ef3e0de5c8ef7836f2865cc098e7";
	/// <summary>
	/// The UTC DateTime that the git commit was created.
	/// </summary>
	internal static readonly DateTime GitCommitDate = new DateTime(int.Parse("2024", InvariantCulture), int.Parse("8", InvariantCulture), int.Parse("5", InvariantCulture), int.Parse("10", InvariantCulture), int.Parse("41", InvariantCulture), int.Parse("38", InvariantCulture), DateTimeKind.Utc);
	/// <summary>
	/// A value indicating whether this build is a public release.
	/// </summary>
	internal const bool IsPublicRelease = true;
	/// <summary>
	/// A value indicating whether the source code in this project was checked into a pre-release Git branch.
	/// </summary>
	internal const bool IsPrerelease = false;
}
