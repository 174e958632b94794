/*
 * Flat output shape for one stored category row, returned per item by the paged listing; HasChild
 * keeps the text value copied from the source.
 */
using System;

namespace VELVERO.Admin.Services.Service.Category.Dto
{
    public class JeecgCategoryItemOutput
    {
        public string Id { get; set; } = string.Empty;
        public string? Pid { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? HasChild { get; set; }
        public DateTime? CreateTime { get; set; }
        public DateTime? UpdateTime { get; set; }
    }
}
