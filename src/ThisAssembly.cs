[assembly: System.Reflection.AssemblyVersion("9.7.0.0")]
[assembly: System.Reflection.AssemblyFileVersion("9.7.8.41464")]
[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    internal const string AssemblyVersion = "9.7.0.0";
    internal const string AssemblyFileVersion = "9.7.8.41464";
    internal const string AssemblyInformationalVersion = "9.7.8+a1f820335b";
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyTitle = "Brarovo.Front.Api.Galvoto";
    internal const string AssemblyName = "Brarovo.Front.Api.Galvoto";
    internal const string RootNamespace = "Brarovo.Front.Api.Galvoto";
    internal const string GitCommitId = "a1f820335b05ba64029bd84d97782c46a0b18be6";
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(639159053400000000, System.DateTimeKind.Utc);
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(639159053400000000, System.DateTimeKind.Utc);
    /// <summary>
    /// Indicates whether this build was produced in the effort to obtain a public release of the project.
    /// A build of any configuration may still be publicly released if its assembly version was not bumped.
    /// </summary>
    internal const bool IsPublicRelease = true;
    internal const bool IsPrerelease = false;
}
