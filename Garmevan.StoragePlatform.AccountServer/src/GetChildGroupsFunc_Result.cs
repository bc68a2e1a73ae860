/*
 * Row returned by GetChildGroupsFunc: a child group's Id and GroupType.
 */
namespace Garmevan.StoragePlatform.AccountServer.Models
{
    public class GetChildGroupsFunc_Result
    {
        public int Id { get; set; }
        public int GroupType { get; set; }
    }
}
