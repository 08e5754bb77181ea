/*
 * Builds, without running it, the shared query for live stores filtered by the list inputs, so
 * callers can page, count or project it.
 */
using FoodLabeling.Application.Contracts.Dtos.Location;
using FoodLabeling.Domain.Entities;
using SqlSugar;

namespace FoodLabeling.Application.Services;

public partial class LocationAppService
{
    /// <summary>
    /// Live stores, filtered by keyword (code or name), partner, group and state.
    /// </summary>
    private ISugarQueryable<LocationAggregateRoot> BuildFilteredQuery(LocationGetListInputVo input)
    {
        // Keyword is a substring match on code or name, while partner and group must equal the
        // trimmed text exactly; each blank filter is skipped.
        var keyword = input.Keyword?.Trim();
        var partner = input.Partner?.Trim();
        var groupName = input.GroupName?.Trim();
        return _locationRepository._DbQueryable
            .Where(x => x.IsDeleted == false)
            .WhereIF(!string.IsNullOrWhiteSpace(keyword),
                x => x.LocationCode.Contains(keyword!) || x.LocationName.Contains(keyword!))
            .WhereIF(!string.IsNullOrWhiteSpace(partner), x => x.Partner == partner)
            .WhereIF(!string.IsNullOrWhiteSpace(groupName), x => x.GroupName == groupName)
            .WhereIF(input.State.HasValue, x => x.State == input.State!.Value);
    }
}
