/*
 * Node of the category tree: nodes link to a parent by matching Pid to the parent's Id, and
 * Children starts empty so nodes can be appended directly.
 */
using System.Collections.Generic;

namespace VELVERO.Admin.Services.Service.Category.Dto
{
    public class JeecgCategoryTreeNodeDto
    {
        public string Id { get; set; } = string.Empty;
        public string? Pid { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public List<JeecgCategoryTreeNodeDto> Children { get; set; } = new();
    }
}
