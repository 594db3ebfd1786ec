namespace BrariRo.Service;

/// <summary>
/// The machine-wide folder under which the service keeps its "BrariRo" data folder:
/// CommonApplicationData (C:\ProgramData on Windows, /usr/share elsewhere). Program sets it from
/// the setting Agent:DataRoot when one is given.
/// </summary>
public static class ServicePaths
{
    public static string CommonDataRoot { get; set; } =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
}
