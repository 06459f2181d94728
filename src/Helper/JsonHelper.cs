namespace eStation.Common.Helper
{
    /// <summary>
    /// Has no members; JSON is handled where it is used, with Constants.OptionConvert.
    /// </summary>
    public static class JsonHelper
    {
    }
}
