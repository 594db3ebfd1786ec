using System.Reflection;

namespace BrariRo.Desktop.Services;

/// <summary>
/// The running build's version, as set by the project's Version property ("1.0.0" by default);
/// any "+commit" suffix of the informational version is left out.
/// </summary>
public static class AppVersionService
{
    public static string Current { get; } =
        (typeof(AppVersionService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppVersionService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0").Split('+')[0];
}
