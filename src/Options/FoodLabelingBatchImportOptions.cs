/*
 * Settings for batch Excel import: where the template files are and what they are called, the
 * password given to imported staff, and limits on rows, upload size and bulk-update items.
 * SectionName gives the configuration path for these settings.
 */
namespace FoodLabeling.Application.Options;

public class FoodLabelingBatchImportOptions
{
    public const string SectionName = "FoodLabeling:BatchImport";

    public string TemplateDirectory { get; set; } = "/www/wwwroot/FoodLabelingManagementUs/batchImportOfFiles";

    public string LocationTemplateFileName { get; set; } = "Location-Manager-批量导入模板.xlsx";
    public string TeamMemberTemplateFileName { get; set; } = "Team-Member-批量导入模板.xlsx";
    public string ProductTemplateFileName { get; set; } = "Product-Manager-批量导入模板.xlsx";

    /// <summary>批量导入新建员工时默认写入的密码</summary>
    public string TeamMemberImportDefaultPassword { get; set; } = string.Empty;

    public int MaxImportRows { get; set; } = 5000;
    /// <summary>
    /// 10 * 1024 * 1024 is 10,485,760 bytes, that is 10 MiB.
    /// </summary>
    public long MaxUploadBytes { get; set; } = 10 * 1024 * 1024;
    public int MaxBulkUpdateItems { get; set; } = 500;
}
