/*
 * Accepts an authenticated multipart image upload, checks its size and extension, and saves it
 * under a picture root with a generated unique name. It returns a site-relative URL and the stored
 * file name. The optional subDir is normalized and checked before any directory is created. The
 * same normalized subDir then feeds both the physical path and the URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FoodLabeling.Application.Contracts.Dtos.Picture;
using FoodLabeling.Application.Contracts.IServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Guids;

namespace FoodLabeling.Application.Services
{
    /// <summary>
    /// 图片上传服务。
    /// </summary>
    [Authorize]
    public class PictureAppService : ApplicationService, IPictureAppService
    {
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes; a file of exactly this size passes, since the check
        /// below uses &gt;.
        /// </summary>
        private const long MaxSizeBytes = 5 * 1024 * 1024;
        /// <summary>
        /// The comparer is case-insensitive, so ".PNG" is accepted here and lowered later in the
        /// stored name.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".webp",
            ".gif"
        };

        private readonly IGuidGenerator _guidGenerator;
        private readonly IHostEnvironment _hostEnvironment;

        public PictureAppService(IGuidGenerator guidGenerator, IHostEnvironment hostEnvironment)
        {
            _guidGenerator = guidGenerator;
            _hostEnvironment = hostEnvironment;
        }

        [HttpPost]
        [Consumes("multipart/form-data")]
        [Route("/api/app/picture/category/upload")]
        public async Task<PictureUploadOutputDto> UploadCategoryAsync([FromForm] PictureUploadInputVo input)
        {
            // Zero-length uploads are rejected like missing ones.
            if (input.File == null || input.File.Length <= 0)
            {
                throw new UserFriendlyException("请选择要上传的图片文件");
            }

            if (input.File.Length > MaxSizeBytes)
            {
                throw new UserFriendlyException("图片大小不能超过5MB");
            }

            // GetExtension keeps the dot, so "cat.JPG" gives ".JPG"; a null name becomes empty and
            // fails the next check.
            var extension = Path.GetExtension(input.File.FileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(extension) || !AllowedExtensions.Contains(extension))
            {
                throw new UserFriendlyException("仅支持上传 jpg/jpeg/png/webp/gif 格式图片");
            }

            // Normalizing first means a bad subDir throws before any directory is created.
            var subDir = NormalizeSubDir(input.SubDir);
            var pictureRoot = ResolvePictureRoot();
            var targetDir = string.IsNullOrWhiteSpace(subDir)
                ? pictureRoot
                : Path.Combine(pictureRoot, subDir);

            // CreateDirectory also builds nested folders like "a/b" and does nothing if they
            // exist.
            Directory.CreateDirectory(targetDir);

            // 文件名生成方案：yyyyMMddHHmmss + GuidGenerator(N) + 原始后缀（小写），保证唯一性。
            var fileName = $"{DateTime.Now:yyyyMMddHHmmss}_{_guidGenerator.Create():N}{extension.ToLowerInvariant()}";
            var physicalPath = Path.Combine(targetDir, fileName);

            // CreateNew throws instead of overwriting if the generated name already exists.
            await using (var stream = new FileStream(physicalPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await input.File.CopyToAsync(stream);
            }

            // The URL is built from the subDir alone, so it is the same whichever root was chosen.
            var url = BuildPictureUrl(subDir, fileName);

            return new PictureUploadOutputDto
            {
                Url = url,
                FileName = fileName,
                Size = input.File.Length
            };
        }

        /// <summary>
        /// Prefers the fixed server directory when it exists on disk, otherwise falls back to the
        /// same relative layout under the content root.
        /// </summary>
        private string ResolvePictureRoot()
        {
            const string serverPictureRoot = "/www/wwwroot/FoodLabelingManagementUs/picture";
            var localPictureRoot = Path.Combine(
                _hostEnvironment.ContentRootPath,
                "wwwroot",
                "FoodLabelingManagementUs",
                "picture");

            return Directory.Exists(serverPictureRoot)
                ? serverPictureRoot
                : localPictureRoot;
        }

        /// <summary>
        /// Example: "  \\a\\b" becomes "a/b" and "//x" becomes "x"; blank input means the root
        /// itself.
        /// </summary>
        private static string NormalizeSubDir(string? subDir)
        {
            if (string.IsNullOrWhiteSpace(subDir))
            {
                return string.Empty;
            }

            var normalized = subDir.Trim().Replace('\\', '/');
            while (normalized.StartsWith('/'))
            {
                normalized = normalized[1..];
            }

            // Any ".." is refused, even inside a name such as "a..b".
            if (normalized.Contains("..", StringComparison.Ordinal))
            {
                throw new UserFriendlyException("subDir 不能包含 ..");
            }

            return normalized;
        }

        private static string BuildPictureUrl(string subDir, string fileName)
        {
            // Trailing slashes are trimmed, so subDir "a/b/" gives "/picture/a/b/<fileName>".
            var prefix = string.IsNullOrWhiteSpace(subDir)
                ? string.Empty
                : "/" + subDir.Trim().Replace('\\', '/').Trim('/');
            return $"/picture{prefix}/{fileName}";
        }
    }
}
