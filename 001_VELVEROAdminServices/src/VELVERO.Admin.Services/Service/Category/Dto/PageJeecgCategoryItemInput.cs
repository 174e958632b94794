/*
 * Filters and paging for the category listing; blank text filters are skipped, Page defaults to 1
 * and PageSize to 20.
 */
namespace VELVERO.Admin.Services.Service.Category.Dto
{
    public class PageJeecgCategoryItemInput
    {
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? Pid { get; set; }
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 20;
    }
}
