/*
 * Keeps one global support contact (phone and email) that authorized users can read, create once
 * and update by id. Reads take the first non-deleted row. Creation is refused while any
 * non-deleted row exists, which keeps this service at one active record. Both writes first reject
 * callers whose client_kind claim is "us-app", then trim and check phone and email, inside an ABP
 * unit of work. Queries go straight through the SqlSugar client.
 */
using FoodLabeling.Application.Contracts.Dtos.LocationSupport;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Services.DbModels;
using Microsoft.AspNetCore.Authorization;
using SqlSugar;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;
using Volo.Abp.Uow;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

[Authorize]
public class LocationSupportAppService : ApplicationService, ILocationSupportAppService
{
    private readonly ISqlSugarDbContext _dbContext;
    private readonly IGuidGenerator _guidGenerator;

    public LocationSupportAppService(
        ISqlSugarDbContext dbContext,
        IGuidGenerator guidGenerator)
    {
        _dbContext = dbContext;
        _guidGenerator = guidGenerator;
    }

    public async Task<LocationSupportGetOutputDto?> GetSupportAsync()
    {
        // Loads every non-deleted row and takes the first in memory; when none exists, null is
        // returned to the caller.
        var entity = (await _dbContext.SqlSugarClient.Queryable<FlLocationSupportDbEntity>()
                .Where(x => !x.IsDeleted)
                .ToListAsync())
            .FirstOrDefault();

        return MapOutput(entity);
    }

    [UnitOfWork]
    public async Task<LocationSupportGetOutputDto?> CreateAsync(LocationSupportCreateInputVo input)
    {
        // The client check runs before input validation, so an app client gets the view-only
        // message even when the body is empty.
        EnsureNotUsAppClient();

        if (input == null)
        {
            throw new UserFriendlyException("Request body is required.");
        }

        var phone = NormalizeRequired(input.SupportPhone, "Support phone is required.");
        var email = NormalizeRequired(input.SupportEmail, "Support email is required.");
        EnsureEmailFormat(email);

        // Any non-deleted row blocks a second create, so callers must use UpdateAsync with the
        // existing id.
        var exists = await _dbContext.SqlSugarClient.Queryable<FlLocationSupportDbEntity>()
            .AnyAsync(x => !x.IsDeleted);
        if (exists)
        {
            throw new UserFriendlyException("Global support contact already exists. Use update instead.");
        }

        var now = Clock.Now;
        // Ids are stored as strings, and creation and modification times start equal. Creator and
        // modifier ids stay null when there is no current user id.
        var entity = new FlLocationSupportDbEntity
        {
            Id = _guidGenerator.Create().ToString(),
            IsDeleted = false,
            CreationTime = now,
            CreatorId = CurrentUser?.Id?.ToString(),
            LastModificationTime = now,
            LastModifierId = CurrentUser?.Id?.ToString(),
            SupportPhone = phone,
            SupportEmail = email
        };

        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();
        return MapOutput(entity);
    }

    [UnitOfWork]
    public async Task<LocationSupportGetOutputDto?> UpdateAsync(string id, LocationSupportUpdateInputVo input)
    {
        EnsureNotUsAppClient();

        // The id is trimmed before lookup, so surrounding spaces in the route value do not cause a
        // miss.
        var supportId = id?.Trim();
        if (string.IsNullOrWhiteSpace(supportId))
        {
            throw new UserFriendlyException("Support record id is required.");
        }

        if (input == null)
        {
            throw new UserFriendlyException("Request body is required.");
        }

        var entity = (await _dbContext.SqlSugarClient.Queryable<FlLocationSupportDbEntity>()
                .Where(x => !x.IsDeleted && x.Id == supportId)
                .ToListAsync())
            .FirstOrDefault();
        if (entity == null)
        {
            throw new UserFriendlyException("Support record not found.");
        }

        // Phone and email are both required on every update; a single field cannot be changed on
        // its own.
        var phone = NormalizeRequired(input.SupportPhone, "Support phone is required.");
        var email = NormalizeRequired(input.SupportEmail, "Support email is required.");
        EnsureEmailFormat(email);

        entity.SupportPhone = phone;
        entity.SupportEmail = email;
        entity.LastModificationTime = Clock.Now;
        entity.LastModifierId = CurrentUser?.Id?.ToString();

        await _dbContext.SqlSugarClient.Updateable(entity).ExecuteCommandAsync();
        return MapOutput(entity);
    }

    private void EnsureNotUsAppClient()
    {
        // Only the exact claim value "us-app" blocks writes; a missing claim or any other value
        // passes.
        var clientKind = CurrentUser.FindClaim("client_kind")?.Value;
        if (clientKind == "us-app")
        {
            throw new UserFriendlyException("The mobile app can only view support contacts. Please use the web console to edit.");
        }
    }

    /// <summary>
    /// Returns the trimmed value, so "  x " becomes "x"; null or whitespace throws with the given
    /// message.
    /// </summary>
    private static string NormalizeRequired(string? value, string message)
    {
        var normalized = value?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new UserFriendlyException(message);
        }

        return normalized;
    }

    private static void EnsureEmailFormat(string email)
    {
        // This is a loose check: an "@" must appear, but not at either end. "a@b" passes, while
        // "@b", "a@" and "ab" fail.
        if (!email.Contains("@", StringComparison.Ordinal)
            || email.StartsWith("@", StringComparison.Ordinal)
            || email.EndsWith("@", StringComparison.Ordinal))
        {
            throw new UserFriendlyException("Support email format is invalid.");
        }
    }

    /// <summary>
    /// Null passes through as null so that GetSupportAsync can report that no contact exists.
    /// </summary>
    private static LocationSupportGetOutputDto? MapOutput(FlLocationSupportDbEntity? entity)
    {
        if (entity == null)
        {
            return null;
        }

        return new LocationSupportGetOutputDto
        {
            Id = entity.Id,
            SupportPhone = entity.SupportPhone,
            SupportEmail = entity.SupportEmail
        };
    }
}
