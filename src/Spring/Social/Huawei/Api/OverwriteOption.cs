/*
 * Chooses whether an upload replaces a same-named file or is renamed beside it.
 */
namespace Spring.Social.Huawei.Api
{
    public enum OverwriteOption
    {
        Overwrite = 0,
        Rename = 1,
    }
}
