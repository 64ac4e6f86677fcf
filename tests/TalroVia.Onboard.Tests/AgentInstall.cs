using System.Reflection;
using TalroVia.Onboard.Core.Provisioning;

namespace TalroVia.Onboard.Tests;

/// <summary>
/// Puts the stand-in agent (stubs/agent, built with the tests) where an AgentPaths points: a
/// launcher script named as the agent executable, and version.txt beside it.
/// </summary>
internal static class AgentInstall
{
    public static AgentPaths Into(string root, string version = "1.0.0")
    {
        var dll = typeof(AgentInstall).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AgentStubDll").Value!;
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        var paths = new AgentPaths(root);
        Directory.CreateDirectory(root);
        File.WriteAllText(paths.ExecutablePath, $"#!/bin/sh\nexec \"{dotnet}\" \"{Path.GetFullPath(dll)}\" \"$@\"\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(paths.ExecutablePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(root, "version.txt"), version);
        return paths;
    }
}
