/*
 * Holds one shared string constant whose value equals its name.
 */
namespace ObviVo.Utilities
{
    public class Constants
    {
        public const string SERVER_CLOSE_BROWSER = "SERVER_CLOSE_BROWSER";
    }
}
