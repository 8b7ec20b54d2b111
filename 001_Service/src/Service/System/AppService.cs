using App.Model;
using App.Model.WebSockets;
using App.Model.Config;

namespace App.Service.System
{
    /// <summary>
    /// Holds no state; it passes configured apps and groups through to ProcessManager and
    /// GroupTrackingService.
    /// </summary>
    public class AppService
    {
        private readonly ProcessManager _processManager;
        private readonly GroupTrackingService _groupTrackingService;
        
        public AppService(ProcessManager processManager, GroupTrackingService groupTrackingService)
        {
            _processManager = processManager;
            _groupTrackingService = groupTrackingService;
        }
        
        public IEnumerable<ConfigAppModel> GetRunningApps(IEnumerable<ConfigAppModel> apps)
        {
            return _processManager.GetRunningApps(apps);
        }
        
        /// <summary>
        /// Returns group ids as computed by GroupTrackingService.
        /// </summary>
        public List<string> GetActiveGroups(IEnumerable<ConfigGroupModel> groups, IEnumerable<ConfigAppModel> apps)
        {
            return _groupTrackingService.CalculateActiveGroups(groups, apps);
        }
    }
}
