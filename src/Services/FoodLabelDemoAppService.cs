/*
 * Demonstration application service whose one method returns a greeting with the server's current
 * time from the ABP clock.
 */
using System.Threading.Tasks;
using FoodLabeling.Application.Contracts.IServices;
using Volo.Abp.Application.Services;

namespace FoodLabeling.Application.Services;

/// <summary>
/// FoodLabeling 独立模块的演示服务。
/// </summary>
public class FoodLabelDemoAppService : ApplicationService, IFoodLabelDemoAppService
{
    /// <summary>
    /// 示例方法：返回问候语及服务器时间。
    /// </summary>
    public Task<string> HelloAsync(string? name)
    {
        // Blank or null names fall back to "World"; others are trimmed.
        var safeName = string.IsNullOrWhiteSpace(name) ? "World" : name.Trim();
        return Task.FromResult($"Hello, {safeName}! This is FoodLabeling US module. Server time: {Clock.Now:O}");
    }
}
