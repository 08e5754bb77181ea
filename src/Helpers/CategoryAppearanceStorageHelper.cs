/*
 * Normalizes category button-appearance and photo values before they are stored. Both methods trim
 * the input and use JsonDocument.Parse only to test whether it is valid JSON, returning the
 * trimmed text unchanged when it parses. They differ on blank and non-JSON input: one throws, the
 * other wraps.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace FoodLabeling.Application.Helpers;

/// <summary>
/// 商品/标签分类：应用层持久化非 NULL 的按钮外观 JSON 数组。
/// </summary>
public static class CategoryAppearanceStorageHelper
{
    /// <summary>与前端「纯文本」一致的默认 JSON 数组</summary>
    public const string DefaultButtonAppearanceJson = "[\"TEXT\"]";

    /// <summary>
    /// 校验并规范化按钮外观 JSON；旧值 TEXT/COLOR/IMAGE 视为单元素数组；空 → 默认数组。
    /// </summary>
    public static string NormalizeButtonAppearanceForStorage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DefaultButtonAppearanceJson;
        }

        var trimmed = raw.Trim();
        var upper = trimmed.ToUpperInvariant();
        // Matching is case-insensitive, so " color " trims and uppercases to COLOR and is stored
        // as ["COLOR"].
        if (upper is "TEXT" or "COLOR" or "IMAGE")
        {
            return JsonSerializer.Serialize(new[] { upper });
        }

        try
        {
            // The parsed document is thrown away, so any valid JSON, not just an array, passes
            // through as the trimmed original text.
            using var _ = JsonDocument.Parse(trimmed);
            return trimmed;
        }
        catch (JsonException)
        {
            throw new UserFriendlyException("按钮外观格式不正确，须为合法 JSON（或兼容旧的 TEXT/COLOR/IMAGE）", logLevel: LogLevel.Warning);
        }
    }

    /// <summary>空白 → null；合法 JSON 则原样保留；否则包成 JSON 字符串。</summary>
    public static string? NormalizeCategoryPhotoUrlForStorage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();
        try
        {
            using var _ = JsonDocument.Parse(trimmed);
            return trimmed;
        }
        catch (JsonException)
        {
            // Non-JSON text such as a bare URL becomes a quoted JSON string, so this method
            // returns null or parseable JSON.
            return JsonSerializer.Serialize(trimmed);
        }
    }
}
