namespace WindowsService
{
    /// <summary>
    /// Keep the two constants in step: sServiceVersion is the short form of
    /// sServiceVersionForAssembly.
    /// </summary>
    public class VersionHelper
    {
        // Service-Version, which is stored in the windows registry

        public const string sServiceVersion = "2.0"; // Visible as Executable Version in the Windows File Explorer - after any change the version string must be updated here

        // Assembly-Version, which is stored in the code
        // http://msdn.microsoft.com/en-us/library/system.reflection.assemblyversionattribute.aspx
        public const string sServiceVersionForAssembly = "2.0.0.0"; // 2.0.0.0      if major version changes -> all running update services become deactivated
    }
}
