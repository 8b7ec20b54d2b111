/*
 * Works out which enabled groups are active from the running state of app launchers.
 * CalculateActiveGroups keeps only groups in the Enabled state and passes each to
 * ShouldGroupBeActive, which reads launcher IsRunning flags directly and through
 * HasRunningLauncher. The result lists the active group ids in input order.
 */
using App.Model.Config;
using App.Core.Enums;
using System.Collections.Generic;
using System.Linq;

namespace App.Service.System;

public class GroupTrackingService
{
    /// <summary>
    /// 计算当前有运行应用的启用组列表
    /// </summary>
    /// <param name="groups">组配置列表</param>
    /// <param name="apps">应用配置列表</param>
    /// <returns>当前活动的组ID列表</returns>
    public List<string> CalculateActiveGroups(IEnumerable<ConfigGroupModel> groups, IEnumerable<ConfigAppModel> apps)
    {
        var activeGroups = new List<string>();
        var enabledGroups = groups.Where(g => g.State == GroupStateEnum.Enabled);

        foreach (var group in enabledGroups)
        {
            if (ShouldGroupBeActive(group, apps))
            {
                activeGroups.Add(group.Id);
            }
        }

        return activeGroups;
    }

    /// <summary>
    /// 判断一个组是否应该处于活动状态
    /// </summary>
    /// <param name="group">组配置</param>
    /// <param name="apps">应用配置列表</param>
    /// <returns>是否应该激活此组</returns>
    public bool ShouldGroupBeActive(ConfigGroupModel group, IEnumerable<ConfigAppModel> apps)
    {
        // 检查此组内是否有正在运行的应用
        foreach (var app in apps)
        {
            if (app.RelatedGroup == group.Id && HasRunningLauncher(app))
            {
                return true;
            }
        }

        // 如果组内没有运行中的应用，检查相关的独立应用
        if (!string.IsNullOrEmpty(group.RelatedApp))
        {
            // Only the first app with a matching id is checked.
            var relatedApp = apps.FirstOrDefault(a => a.Id == group.RelatedApp);
            if (relatedApp != null && HasRunningLauncher(relatedApp))
            {
                return true;
            }
            
            // 检查是否有独立的启动器（这些被视为独立应用）在运行
            foreach (var app in apps)
            {
                // Here RelatedApp is compared against launcher ids, not app ids.
                var runningIndependentLauncher = app.Launchers
                    .Where(l => l.IsRunning == true)
                    .Any(l => l.Id == group.RelatedApp);
                if (runningIndependentLauncher)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 检查应用中是否有正在运行的启动器
    /// </summary>
    /// <param name="app">应用配置</param>
    /// <returns>是否有运行中的启动器</returns>
    private bool HasRunningLauncher(ConfigAppModel app)
    {
        // An app with no launchers counts as not running.
        return app.Launchers.Any(l => l.IsRunning == true);
    }
}
