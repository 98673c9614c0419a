/*
 * API binding that groups the drive file operations with user profile access.
 */
using Spring.Social;

namespace BeldeVio.Social.Huawei.Api
{
    public interface IHuawei : IApiBinding
    {
        IFiles FilesOperations { get; }

        IUserProfile UserProfile { get; }
  
    }
}
