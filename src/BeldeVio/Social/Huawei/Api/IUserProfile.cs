/*
 * Returns profile JSON; callers read the display name under its "user" object.
 */
using Spring.Json;

namespace BeldeVio.Social.Huawei.Api
{
    public interface IUserProfile
    {
        JsonObject GetUserInfo();
    }
}
