using System.IO;
using System.Runtime.InteropServices;

namespace App.Service.System
{
    public class CommandLineService
    {
        private readonly string[] _args;
        
        public CommandLineService(string[] args)
        {
            _args = args;
        }
        
        /// <summary>
        /// Flags match whole arguments exactly and case-sensitively, so "--portable=true" does not
        /// count.
        /// </summary>
        public bool IsPortableMode => _args.Contains("--portable");
        
        public bool IsAppsOutputDisabled => _args.Contains("--disable-apps-output");

        public string GetUserConfigDirectory()
        {
            // Portable mode skips the per-user folder entirely.
            if (IsPortableMode)
            {
                return string.Empty;
            }

            var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            
            // Windows uses AppData\Local under the profile; every other OS uses ~/.config.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(homeDir, "AppData", "Local", "galvitec");
            }
            
            return Path.Combine(homeDir, ".config", "galvitec");
        }
    }
}
