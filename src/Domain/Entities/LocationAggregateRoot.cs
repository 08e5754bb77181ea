/*
 * SqlSugar mapping of the location table for stores. It has a Guid key set once through the
 * constructor, a soft-delete flag, address and contact fields, coordinates, an active state and a
 * sort order.
 */
using SqlSugar;

namespace FoodLabeling.Domain.Entities;

/// <summary>
/// A store. Partner and GroupName hold the partner's and the group's names as text.
/// </summary>
[SugarTable("location")]
public class LocationAggregateRoot
{
    /// <summary>
    /// Lets SqlSugar create instances when reading rows; code outside the class and its subclasses
    /// has to supply an Id through the public constructor.
    /// </summary>
    protected LocationAggregateRoot()
    {
    }

    public LocationAggregateRoot(Guid id)
    {
        Id = id;
    }

    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; protected set; }

    public bool IsDeleted { get; set; }
    public string? Partner { get; set; }
    public string? GroupName { get; set; }
    public string LocationCode { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? StateCode { get; set; }
    public string? Country { get; set; }
    public string? ZipCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
    public DateTime CreationTime { get; set; }
}
