/*
 * Declares an asynchronous contract that maps one long id to a list of long ids.
 */
namespace VELVERO.Admin.Services.Service;

public interface ISysOrgService
{
    Task<List<long>> GetChildIdListWithSelfById(long pid);
}
