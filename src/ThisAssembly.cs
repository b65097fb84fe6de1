#pragma warning disable
using System.CodeDom.Compiler;

/// <summary>
/// Provides programmatic metadata about this program.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "2.3.138.37741")]
internal static class ThisAssembly
{
	/// <summary>
	/// The version assigned to this project by Nerdbank.GitVersioning.
	/// </summary>
	internal const string AssemblyVersion = "1.1.0.0";

	/// <summary>
	/// The file version assigned to this project by Nerdbank.GitVersioning.
	/// </summary>
	internal const string AssemblyFileVersion = "1.1.17.28277";

	/// <summary>
	/// The informational version assigned to this project by Nerdbank.GitVersioning.
	/// </summary>
	internal const string AssemblyInformationalVersion = "1.1.17+756ea0d2f9";

	/// <summary>
	/// The name assigned to this project.
	/// </summary>
	internal const string AssemblyName = "InstallCmdWrapper";

	/// <summary>
	/// The build configuration for this project.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The latest Git commit object name.
	/// </summary>
	internal const string GitCommitId = "756ea0d2f9b33d2e9fe5d3647d6aca7cf40e9bdc";

	internal const string RootNamespace = "InstallCmdWrapper";
}
