/*
 * Picture upload shapes: a file plus an optional subfolder in, and the resulting URL, file name
 * and byte size out.
 */
using Microsoft.AspNetCore.Http;

namespace FoodLabeling.Application.Contracts.Dtos.Picture;

public class PictureUploadInputVo
{
    public IFormFile? File { get; set; }
    public string? SubDir { get; set; }
}

public class PictureUploadOutputDto
{
    public string Url { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long Size { get; set; }
}
