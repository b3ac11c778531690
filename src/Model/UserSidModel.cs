/*
 * Carries one security identifier string in its Sid property.
 */
namespace VirtFsService.Model
{
    public class UserSidModel
    {
        public string Sid { get; set; }
    }
}
